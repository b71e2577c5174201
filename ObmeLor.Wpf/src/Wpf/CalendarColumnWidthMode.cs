namespace ObmeLor.Wpf
{
    /// <summary>
    /// Defines how columns are autosized within the Calendar
    /// </summary>
    public enum CalendarColumnWidthMode
    {
        /// <summary>
        /// Columns are equally spread out.
        /// </summary>
        ConstantWidth,
        /// <summary>
        /// Subcolumns are equally spread out.
        /// </summary>
        ConstantSubColumns
    }
}
