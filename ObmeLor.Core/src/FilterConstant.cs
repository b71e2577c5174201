/*
 * Named constants for filters: relative dates and times, period start and end boundaries, zero,
 * and an empty value.
 */
using System.Linq.Expressions;

namespace ObmeLor.Core;

public enum FilterConstant {
    
    /// <summary>
    /// Values are numbered from 0 in declaration order, so Today is 0 and Null is 37. Adding a
    /// value in the middle renumbers every value after it.
    /// </summary>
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
    
    /// <summary>
    /// Period boundaries come in Start/End pairs. There is a pair for last, this and next week,
    /// month, calendar year and financial year.
    /// </summary>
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
    
    StartOfLastFinancialYear,
    EndOfLastFinancialYear,
    
    StartOfThisFinancialYear,
    EndOfThisFinancialYear,
    
    StartOfNextFinancialYear,
    EndOfNextFinancialYear,
    
    /// <summary>
    /// The Caption attribute gives Null the caption "Empty".
    /// </summary>
    [Caption("Empty")]
    Null,

    /// <summary>
    /// The _FUTURE aliases map to the Ahead values. Now and Null have no alias.
    /// </summary>
    TODAY = Today, ZERO = Zero, ONE_WEEK_AGO = OneWeekAgo, ONE_WEEK_FUTURE = OneWeekAhead,
    ONE_MONTH_AGO = OneMonthAgo, ONE_MONTH_FUTURE = OneMonthAhead, THREE_MONTHS_AGO = ThreeMonthsAgo,
    THREE_MONTHS_FUTURE = ThreeMonthsAhead, SIX_MONTHS_AGO = SixMonthsAgo, SIX_MONTHS_FUTURE = SixMonthsAhead,
    ONE_YEAR_AGO = OneYearAgo, ONE_YEAR_FUTURE = OneYearAhead,
    /// <summary>
    /// These aliases are shifted by one period. STARTWEEKLASTMINUS1 is StartOfLastWeek,
    /// STARTWEEKLAST is StartOfThisWeek and STARTWEEKTHIS is StartOfNextWeek. The month and
    /// calendar-year aliases follow the same pattern, but the FY aliases map one to one.
    /// </summary>
    STARTWEEKLASTMINUS1 = StartOfLastWeek, ENDWEEKLASTMINUS1 = EndOfLastWeek, STARTWEEKLAST = StartOfThisWeek,
    ENDWEEKLAST = EndOfThisWeek, STARTWEEKTHIS = StartOfNextWeek, ENDWEEKTHIS = EndOfNextWeek,
    STARTMONTHLASTMINUS1 = StartOfLastMonth, ENDMONTHLASTMINUS1 = EndOfLastMonth, STARTMONTHLAST = StartOfThisMonth,
    ENDMONTHLAST = EndOfThisMonth, STARTMONTHTHIS = StartOfNextMonth, ENDMONTHTHIS = EndOfNextMonth,
    STARTYEARLASTMINUS1 = StartOfLastCalendarYear, ENDYEARLASTMINUS1 = EndOfLastCalendarYear,
    STARTYEARLAST = StartOfThisCalendarYear, ENDYEARLAST = EndOfThisCalendarYear,
    STARTYEARTHIS = StartOfNextCalendarYear, ENDYEARTHIS = EndOfNextCalendarYear,
    STARTFYLAST = StartOfLastFinancialYear, ENDFYLAST = EndOfLastFinancialYear, STARTFYTHIS = StartOfThisFinancialYear,
    ENDFYTHIS = EndOfThisFinancialYear, STARTFYNEXT = StartOfNextFinancialYear, ENDFYNEXT = EndOfNextFinancialYear
}
