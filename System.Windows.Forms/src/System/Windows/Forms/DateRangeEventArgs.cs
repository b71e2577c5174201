using System;

namespace System.Windows.Forms
{
  // Defines the arguments passed when a date range event is fired.
  public class DateRangeEventArgs : EventArgs
  {
    #region Fields

    /// <summary>
    /// The range is stored as given, with no check that start comes before end.
    /// </summary>
    private DateTime start;
    private DateTime end;

    #endregion

    #region Properties

    public DateTime Start
    {
      get { return this.start; }
    }

    public DateTime End
    {
      get { return this.end; }
    }
    #endregion
    #region Constructors

    /// <summary>
    /// DateRangeEventArgs constructor.
    /// </summary>
    /// <param name="start">The start date.</param>
    /// <param name="end">The end date.</param>
    public DateRangeEventArgs(DateTime start, DateTime end)
    {
      this.start = start;
      this.end = end;
    }

    #endregion // Constructors
  }
}
