namespace ObmeLor.Avalonia.Components;

/// <summary>
/// Carries the date of the month view cell that was clicked or held.
/// </summary>
public class MonthViewCellEventArgs(DateTime date) : EventArgs
{
    public DateTime Date { get; } = date;
}

/// <summary>
/// Carries the source item of the month view block that was clicked or held.
/// </summary>
public class MonthViewBlockEventArgs(object? value) : EventArgs
{
    public object? Value { get; } = value;
}

/// <summary>
/// Carries the first and last dates the month view now shows.
/// </summary>
public class MonthViewDateRangeEventArgs(DateTime startDate, DateTime endDate) : EventArgs
{
    public DateTime StartDate { get; } = startDate;
    public DateTime EndDate { get; } = endDate;
}
