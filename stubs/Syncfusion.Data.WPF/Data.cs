// Stand-in for Syncfusion.Data (Syncfusion.Data.WPF, paid and not served): the view, filter and summary types the grids use.
using System.Collections;
using System.ComponentModel;

namespace Syncfusion.Data
{
    public enum FilterType { LessThan, LessThanOrEqual, Equals, NotEquals, GreaterThanOrEqual, GreaterThan, StartsWith, NotStartsWith, EndsWith, NotEndsWith, Contains, NotContains, Undefined, Between }
    public enum ColumnFilter { Value, DisplayText }
    public enum PredicateType { And, Or, AndAlso, OrElse }
    public enum SummaryType { CountAggregate, DoubleAggregate, Int32Aggregate, Custom }
    public enum LiveDataUpdateMode { Default, AllowSummaryUpdate, AllowDataShaping }

    public class FilterPredicate
    {
        public FilterType FilterType { get; set; }
        public object? FilterValue { get; set; }
        public PredicateType PredicateType { get; set; }
        public ColumnFilter FilterMode { get; set; }
    }

    public interface ISummaryAggregate
    {
        Action<IEnumerable, string, PropertyDescriptor> CalculateAggregateFunc();
    }

    public interface ISummaryColumn
    {
        string Name { get; set; }
        string MappingName { get; set; }
        ISummaryAggregate? CustomAggregate { get; set; }
        SummaryType SummaryType { get; set; }
        string Format { get; set; }
    }

    public interface ISummaryRow
    {
        string Name { get; set; }
        System.Collections.ObjectModel.ObservableCollection<ISummaryColumn> SummaryColumns { get; set; }
    }

    public class SummaryRecordEntry
    {
        public ISummaryRow? SummaryRow { get; set; }
    }

    public static class SummaryCreator
    {
        /// <summary>Runs a column's custom aggregate over the records of the view and hands back the aggregate; built-in summary types give null.</summary>
        public static object? GetSummaryAggregate(ISummaryColumn column, ICollectionViewAdv view)
        {
            // Syncfusion also computes the built-in count and number summaries; this stub only
            // runs custom aggregates.
            if (column.CustomAggregate is not { } aggregate)
                return null;
            var items = view.Records.Select(r => r.Data).Where(d => d != null).ToList();
            var descriptor = items.Count > 0 ? TypeDescriptor.GetProperties(items[0]!).Find(column.MappingName, false) : null;
            aggregate.CalculateAggregateFunc()(items, column.MappingName, descriptor!);
            return aggregate;
        }
    }

    public class RecordEntry
    {
        public object? Data { get; set; }
    }

    public class RecordsList : List<RecordEntry> { }

    public interface IPropertyAccessProvider
    {
        object? GetValue(object? record, string propertyName);
    }

    /// <summary>Reads a record's value by name: a data row view's column or an object's property path.</summary>
    internal sealed class ReflectionPropertyAccessProvider : IPropertyAccessProvider
    {
        public object? GetValue(object? record, string propertyName)
        {
            if (record is System.Data.DataRowView view)
                return view.Row.Table.Columns.Contains(propertyName) ? view[propertyName] : null;
            foreach (var part in propertyName.Split('.'))
                record = record?.GetType().GetProperty(part)?.GetValue(record);
            return record;
        }
    }

    public class ICollectionViewAdv
    {
        public Predicate<object>? Filter { get; set; }
        public RecordsList Records { get; } = new();
        /// <summary>
        /// Does nothing here, so Filter never changes Records; Syncfusion's view reapplies the
        /// filter.
        /// </summary>
        public void RefreshFilter() { }
        public IPropertyAccessProvider GetPropertyAccessProvider() => new ReflectionPropertyAccessProvider();
        public void Refresh() { }
        public void BeginInit() { }
        public void EndInit() { }
    }
}

namespace Syncfusion.Data.Extensions
{
    public static class DataExtensions
    {
        public static object? GetValue(this object? item, string propertyName)
            => item?.GetType().GetProperty(propertyName)?.GetValue(item);

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action) => Syncfusion.Linq.EnumerableExtensions.ForEach(source, action);
    }
}

namespace Syncfusion.Linq
{
    public static class EnumerableExtensions
    {
        /// <summary>Runs the action on each item in turn.</summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
}
