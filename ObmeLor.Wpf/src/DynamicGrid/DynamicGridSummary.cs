/*
 * Provides a TimeSpan aggregate and the summary descriptors a dynamic grid can be given. The
 * grid's summary engine calls the delegate from CalculateAggregateFunc, which fills Count or Sum
 * from DataRowView rows; Format then turns the stored value into cell text. The descriptor classes
 * carry a format, an aggregate type, a row-level delegate or a template factory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;
using CoreUtils = ObmeLor.Core.CoreUtils;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// Aggregator for working in a TimeSpan, giving you the Sum.
/// </summary>
public class DynamicGridDurationAggregate : IDynamicGridSummaryAggregate
{
    /// <summary>
    /// Calculates the number of records.
    /// </summary>
    public int Count
    {
        get;
        private set;
    }

    /// <summary>
    /// Calculates sum of values that are of type TimeSpan.
    /// </summary>
    public TimeSpan Sum
    {
        get;
        private set;
    }

    public Action<IEnumerable, string, PropertyDescriptor> CalculateAggregateFunc()
    {
        // Each invocation of the returned delegate recomputes only the value named by the
        // descriptor, so Count and Sum are filled by separate calls.
        return CalculateAggregate;
    }

    private void CalculateAggregate(IEnumerable items, string property, PropertyDescriptor args)
    {
        if (items is IEnumerable<DataRowView> enumerable)
        {
            // Only the names "Count" and "Sum" are handled; any other descriptor name leaves both
            // values unchanged.
            if (string.Equals(args.Name, "Count"))
            {
                Count = enumerable.Count();
                return;
            }

            if (string.Equals(args.Name, "Sum"))
            {
                // Sum is reset first so that a repeated calculation does not add to an earlier
                // total; cells that are not TimeSpan values are skipped.
                Sum = new TimeSpan();
                foreach (var item in enumerable)
                {
                    if (item[property] is TimeSpan timeSpan)
                        Sum += timeSpan;
                }
            }
        }
        else
        {
            // Rows that are not DataRowView are only logged, and the previously computed values
            // stay in place.
            Logger.Send(LogType.Error, "",
                $"Attempting to calculate aggregate on invalid data type '{items.GetType()}'.");
        }
    }

    /// <summary>
    /// Supports sum only, and only properly formats as xxx:YY
    /// </summary>
    public string Format(string command, string format)
    {
        if (string.Equals(command, "Sum"))
        {
            // The default branch uses total hours, so durations past a day keep counting: 1 day 2
            // h 5 min gives Truncate(26.08) = "26" and "05", i.e. "26:05".
            if (!string.IsNullOrWhiteSpace(format) && !string.Equals(format,"hh':'mm"))
                return new TimeSpanToStringConverter(format).Convert(Sum);
            return Math.Truncate(Sum.TotalHours).ToString("#00") + ":" + Sum.Minutes.ToString("D2");
        }

        if (string.Equals(command, "Count"))
            return string.Format(format, Count);

        // Any other command produces an empty cell.
        return "";
    }
}

public class DynamicGridCountSummary : IDynamicGridSummary
{
}

public abstract class DynamicGridSumSummary : IDynamicGridSummary
{
    /// <summary>
    /// The aggregate class that computes this sum, supplied by the generic subclass.
    /// </summary>
    public abstract Type AggregateType { get; }

    protected DynamicGridSumSummary(string format)
    {
        Format = format;
    }

    public string Format { get; set; }
}

public class DynamicGridSumSummary<TAggregate> : DynamicGridSumSummary
{
    public DynamicGridSumSummary(string format) : base(format)
    {
    }

    public string Format { get; set; }

    /// <summary>
    /// The type argument is the aggregate class reported to the grid.
    /// </summary>
    public override Type AggregateType => typeof(TAggregate);
}

public class DynamicGridCustomSummary : IDynamicGridSummary
{
    /// <summary>
    /// Computes a summary value from the grid's CoreRow collection.
    /// </summary>
    public delegate object AggregateFunc(IEnumerable<CoreRow> rows);

    public AggregateFunc Aggregate { get; set; }

    public string Format { get; set; }

    public DynamicGridCustomSummary(AggregateFunc aggregate, string format)
    {
        Aggregate = aggregate;
        Format = format;
    }
}

public class DynamicGridTemplateSummary : IDynamicGridSummary
{
    /// <summary>
    /// Factory that produces the element shown in the summary cell.
    /// </summary>
    public Func<FrameworkElement> Template { get; set; }

    public DynamicGridTemplateSummary(Func<FrameworkElement> template)
    {
        Template = template;
    }
}
