/*
 * Snaps DateTime values to whole multiples of an interval, counted in ticks from
 * DateTime.MinValue, and returns the start of a week, month or year. The month and year starts are
 * built at midnight and keep the input's Kind.
 */
using System;

namespace ObmeLor.Core;

public static class DateTimeExtensions
{
    public static DateTime Floor(this DateTime dateTime, TimeSpan interval)
    {
        // Subtracts the remainder, for example 10:07 with a 15 minute interval leaves a 7 minute
        // remainder and gives 10:00; a zero interval throws DivideByZeroException.
        return dateTime.AddTicks(-(dateTime.Ticks % interval.Ticks));
    }

    public static DateTime Ceiling(this DateTime dateTime, TimeSpan interval)
    {
        var overflow = dateTime.Ticks % interval.Ticks;

        return overflow == 0 ? dateTime : dateTime.AddTicks(interval.Ticks - overflow);
    }

    public static DateTime Round(this DateTime dateTime, TimeSpan interval)
    {
        // Half the interval, rounded up for an odd tick count (5 ticks gives 3).
        var halfIntervalTicks = ((interval.Ticks + 1) >> 1);

        // With 15 minutes: 10:07 shifted by 7:30 leaves a remainder of 14:30, so it moves by -7:00
        // to 10:00; 10:08 leaves 0:30 and moves to 10:15; the exact midpoint 10:07:30 rounds up to
        // 10:15.
        return dateTime.AddTicks(halfIntervalTicks - ((dateTime.Ticks + halfIntervalTicks) % interval.Ticks));
    }

    public static bool IsEmpty(this DateTime date) => CoreUtils.IsEmpty(date);

    public static bool IsNotEmpty(this DateTime date) => !CoreUtils.IsEmpty(date);

    public static DateTime StartOfWeek(this DateTime date, DayOfWeek firstDay = DayOfWeek.Monday) => CoreUtils.StartOfWeek(date, firstDay);

    public static DateTime StartOfMonth(this DateTime date) => new(date.Year, date.Month, 1, 0, 0, 0, date.Kind);

    public static DateTime StartOfYear(this DateTime date) => new(date.Year, 1, 1, 0, 0, 0, date.Kind);
}
