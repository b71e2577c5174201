/*
 * Holds an ID, a date, start and finish TimeSpans, and notes for a required report; every value
 * comes from the constructor and stays settable.
 */
namespace PrivaTor;

public class RequiredReport
{
    public RequiredReport(Guid id, DateTime date, TimeSpan start, TimeSpan finish, string notes)
    {
        ID = id;
        Date = date;
        Start = start;
        Finish = finish;
        Notes = notes;
    }
    
    public Guid ID { get; set; }
    public DateTime Date { get; set; }
    public TimeSpan Start { get; set; }
    public TimeSpan Finish { get; set; }
    public string Notes { get; set; }
}
