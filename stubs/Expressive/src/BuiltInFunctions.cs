// Stands in for the Expressive expression library (not served here); hands on to NCalc (NCalcSync) to parse and evaluate.
using System.Collections;
using System.Globalization;

namespace Expressive;

/// <summary>
/// The functions that the expression editor offers and NCalc lacks; NCalc itself supplies If, In,
/// Abs, Round, Max, Min, Pow and the other maths functions.
/// </summary>
internal static class BuiltInFunctions
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    internal static readonly Dictionary<string, Func<object?[], object?>> All = new()
    {
        ["Count"] = p => Values(p).Count(),
        ["Random"] = p => Random.Shared.NextDouble(),
        ["Average"] = p => Numbers(p).Average(),
        ["Mean"] = p => Numbers(p).Average(),
        ["Median"] = p => Median(Numbers(p).Order().ToArray()),
        ["Mode"] = p => Numbers(p).GroupBy(x => x).OrderByDescending(x => x.Count()).First().Key,
        ["Sum"] = p => Numbers(p).Sum(),
        ["Contains"] = p => Text(p[0]).Contains(Text(p[1])),
        ["EndsWith"] = p => Text(p[0]).EndsWith(Text(p[1])),
        ["StartsWith"] = p => Text(p[0]).StartsWith(Text(p[1])),
        ["Length"] = p => Text(p[0]).Length,
        ["PadLeft"] = p => Text(p[0]).PadLeft(Whole(p[1]), Text(p[2])[0]),
        ["PadRight"] = p => Text(p[0]).PadRight(Whole(p[1]), Text(p[2])[0]),
        ["Substring"] = p => Text(p[0]).Substring(Whole(p[1]), Whole(p[2])),
        ["AddYears"] = p => Date(p[0]).AddYears(Whole(p[1])),
        ["AddMonths"] = p => Date(p[0]).AddMonths(Whole(p[1])),
        ["AddDays"] = p => Date(p[0]).AddDays(Number(p[1])),
        ["AddHours"] = p => Date(p[0]).AddHours(Number(p[1])),
        ["AddMinutes"] = p => Date(p[0]).AddMinutes(Number(p[1])),
        ["AddSeconds"] = p => Date(p[0]).AddSeconds(Number(p[1])),
        ["AddMilliseconds"] = p => Date(p[0]).AddMilliseconds(Number(p[1])),
        ["YearOf"] = p => Date(p[0]).Year,
        ["MonthOf"] = p => Date(p[0]).Month,
        ["DayOf"] = p => Date(p[0]).Day,
        ["HourOf"] = p => Date(p[0]).Hour,
        ["MinuteOf"] = p => Date(p[0]).Minute,
        ["SecondOf"] = p => Date(p[0]).Second,
        ["MillisecondOf"] = p => Date(p[0]).Millisecond,
        // Whole units between the two dates, whichever comes first.
        ["DaysBetween"] = p => (long)Between(p).TotalDays,
        ["HoursBetween"] = p => (long)Between(p).TotalHours,
        ["MinutesBetween"] = p => (long)Between(p).TotalMinutes,
        ["SecondsBetween"] = p => (long)Between(p).TotalSeconds,
        ["MillisecondsBetween"] = p => (long)Between(p).TotalMilliseconds,
        ["Date"] = p => p.Length > 1 ? DateTime.ParseExact(Text(p[0]), Text(p[1]), Invariant) : Date(p[0]),
        ["Decimal"] = p => Convert.ToDecimal(p[0], Invariant),
        ["Double"] = p => Number(p[0]),
        ["Integer"] = p => Whole(p[0]),
        ["Long"] = p => Convert.ToInt64(p[0], Invariant),
        ["String"] = p => Text(p[0]),
    };

    private static IEnumerable<object?> Values(object?[] parameters) =>
        parameters.SelectMany(x => x is IEnumerable items and not string ? items.Cast<object?>() : new[] { x });

    private static IEnumerable<double> Numbers(object?[] parameters) => Values(parameters).Select(Number);

    private static double Median(double[] sorted) =>
        (sorted[(sorted.Length - 1) / 2] + sorted[sorted.Length / 2]) / 2;

    private static TimeSpan Between(object?[] p) => (Date(p[1]) - Date(p[0])).Duration();

    private static string Text(object? value) => Convert.ToString(value, Invariant) ?? "";

    private static double Number(object? value) => Convert.ToDouble(value, Invariant);

    private static int Whole(object? value) => Convert.ToInt32(value, Invariant);

    private static DateTime Date(object? value) => Convert.ToDateTime(value, Invariant);
}
