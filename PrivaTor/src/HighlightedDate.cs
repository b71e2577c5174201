    /*
     * Pairs a date with a text description; both are set by the constructor and can be changed
     * afterwards.
     */
    namespace PrivaTor;

    public class HighlightedDate
    {
        public HighlightedDate(DateTime date, string description)
        {
            Date = date;
            Description = description;
        }

        public DateTime Date { get; set; }
        public string Description { get; set; }
    }
