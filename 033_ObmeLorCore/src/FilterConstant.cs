using System.Linq.Expressions;

namespace ObmeLor.Core;

/// <summary>
/// Symbolic dates and times for filters, resolved when the filter is run rather than when it is
/// saved.
/// </summary>
public enum FilterConstant {
    
    Today,
    Now,
    Zero,
    OneWeekAgo,
    OneWeekAhead,
    OneMonthAgo,
    OneMonthAhead,
    ThreeMonthsAgo,
    ThreeMonthsAhead,
    SixMonthsAgo,
    SixMonthsAhead,
    OneYearAgo,
    OneYearAhead,
    
    StartOfLastWeek,
    EndOfLastWeek,
    
    StartOfThisWeek,
    EndOfThisWeek,
    
    StartOfNextWeek,
    EndOfNextWeek,
    
    StartOfLastMonth,
    EndOfLastMonth,
    
    StartOfThisMonth,
    EndOfThisMonth,
    
    StartOfNextMonth,
    EndOfNextMonth,
    
    StartOfLastCalendarYear,
    EndOfLastCalendarYear,
    
    StartOfThisCalendarYear,
    EndOfThisCalendarYear,
    
    StartOfNextCalendarYear,
    EndOfNextCalendarYear,
    
    /// <summary>
    /// The bounds of a financial year depend on how financial years are set up.
    /// </summary>
    StartOfLastFinancialYear,
    EndOfLastFinancialYear,
    
    StartOfThisFinancialYear,
    EndOfThisFinancialYear,
    
    StartOfNextFinancialYear,
    EndOfNextFinancialYear,
    
    /// <summary>
    /// Shown to users as Empty; matches a missing value.
    /// </summary>
    [Caption("Empty")]
    Null
    
}
