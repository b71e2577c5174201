/*
 * Turns a date into relative text against the local current time. Future dates get an "In" prefix
 * and past dates an "ago" suffix. Only the single largest fitting unit is used, and Trim removes
 * the blank left by whichever affix is empty.
 */
using System;
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Converters;



public class DateTimeToAgeConverter : AbstractConverter<DateTime,string>
{
    public static string FormatTime( DateTime date )
    {
        var now = DateTime.Now;
        var prefix = date > now ? "In" : "";
        var suffix = date <= now ? "ago" : "";
        var timeSpan =  date > now ? date - now : now - date;
        // Years round up: 400 days gives 1 with a remainder of 35, so the text is "2 years".
        // Exactly 365 days does not pass this test and becomes 13 months below.
        if (timeSpan.Days > 365)
        {
            int years = timeSpan.Days / 365;
            if (timeSpan.Days % 365 != 0)
                years += 1;
            return $"{prefix} {years} {(years == 1 ? "year" : "years")} {suffix}".Trim();
        }

        if (timeSpan.Days > 30)
        {
            // Months are counted as 30 days and round up, so 45 days gives 1 with a remainder of
            // 15, which reads "2 months".
            int Months = timeSpan.Days / 30;
            if (timeSpan.Days % 30 != 0)
                Months += 1;
            return $"{prefix} {Months} {(Months == 1 ? "month" : "months")} {suffix}".Trim();
        }

        if (timeSpan.Days > 0)
        {
            return $"{prefix} {timeSpan.Days} {(timeSpan.Days == 1 ? "day" : "days")} {suffix}".Trim();
        }

        // Hours, Minutes and Seconds are the TimeSpan components left after whole days, not
        // totals.
        if (timeSpan.Hours > 0)
        {
            return $"{prefix} about {timeSpan.Hours} {(timeSpan.Hours == 1 ? "hour" : "hours")} {suffix}".Trim();
        }

        if (timeSpan.Minutes > 0)
        {
            return $"{prefix} {timeSpan.Minutes} {(timeSpan.Minutes == 1 ? "minute" : "minutes")} {suffix}".Trim();
        }

        // Six to fifty-nine seconds always read as plural.
        if (timeSpan.Seconds > 5)
        {
            return $"{prefix} {timeSpan.Seconds} seconds {suffix}".Trim();
        }

        if (timeSpan.Seconds <= 5)
        {
            // A date exactly equal to now is not later than now, so it reads "Just now".
            if (date > now)
            {
                return "Imminently";
            }
            else
            {
                return "Just now";
            }
        }

        return string.Empty;
    }

    protected override string Convert(DateTime value, object parameter = null)
    {
        // Dates for which the ObmeLor.Core IsEmpty extension returns true produce EmptyValue
        // instead of text.
        if (!value.IsEmpty())
        {
            if (!string.IsNullOrWhiteSpace(Prefix))
            {
                // Prefix is joined with a single space only when it contains visible characters.
                return Prefix + " " + FormatTime(value);
            }
            else
            {
                return FormatTime(value);
            }
        }

        return EmptyValue;
    }

    public string EmptyValue { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;

 
}
