/*
 * Evaluates a Filter<T> tree in memory against a single object. Match is the entry point: it tests
 * the node through MatchFilter, which applies IsNot to MatchOperator, then requires every And
 * child, and separately accepts a match from any Or child. MatchOperator reads the property
 * through its definition's getter and turns null strings into empty ones with Encode. It then
 * dispatches on the operator to list membership, a sub-query lookup, ordering comparisons through
 * TryCompare, or string tests. Combine joins two optional filters without needing a node when
 * either side is null.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObmeLor.Core;

public static class FilterExtensions
{
    public static Filter<T> Combine<T>(this Filter<T> filter1, Filter<T> filter2)
    {
        // A null side adds no restriction, so the other filter is returned as it is; if both are
        // null the result is null, which Match treats as matching everything.
        if (filter1 == null)
            return filter2;
        else if (filter2 == null)
            return filter1;
        else
            return filter1.And(filter2);
    }

    /// <summary>
    /// This is a critical helper function.
    /// Notably, when filtering for empty or null values of strings,
    /// it converts nulls to empty strings.
    /// This is because in the SQL layer, it is not possible to filter to empty strings,
    /// as they are automatically converted to null when updating the database.
    /// </summary>
    private static object? Encode(Type T, object? value)
    {
        // Only string-typed properties are normalised, so for other types null stays null and a
        // null int? still only equals a null filter value.
        if (T == typeof(string) && Equals(value, null))
        {
            value = "";
        }

        return value;
    }

    private static bool MatchOperator<T>(this Filter<T> filter, T obj, IQueryProviderFactory? query)
    {
        // All and None return before the property is read, so they work even without a
        // PropertyDefinition.
        switch (filter.Operator)
        {
            case Operator.All:
                return true;
            case Operator.None:
                return false;
        }
        
        // A filter with no resolved property matches nothing here, and IsNot in MatchFilter turns
        // that into a match.
        if (filter.PropertyDefinition is null) return false;
        // A CustomFilterValue holds raw bytes that this in-memory evaluation does not interpret,
        // so it is rejected.
        if (filter.Value is CustomFilterValue)
        {
            throw new Exception("Custom Filter Value not able to be processed!");
        }

        var type = filter.PropertyDefinition.PropertyType;
        
        // When we check the value of a string for empty or null, convert null to an empty string
        var propValue = Encode(type, filter.PropertyDefinition.Getter()(obj));

        switch (filter.Operator)
        {
            case Operator.InList or Operator.NotInList:
                // NOTE if we pass an EMPTY list to InList, then ALWAYS return false;

                if (filter.Value is Array { Length: 0 }) return filter.Operator is not Operator.InList;
                if (filter.Value is IEnumerable list)
                {
                    foreach (var item in list)
                    {
                        // Each list item also goes through Encode, so a null in a string list
                        // matches a property that is null or empty.
                        if (Equals(Encode(type, item), propValue))
                        {
                            return filter.Operator == Operator.InList;
                        }
                    }

                    return filter.Operator == Operator.NotInList;
                }

                // A value that is not a sequence makes both InList and NotInList false.
                return false;
            case Operator.InQuery or Operator.NotInQuery:
                if (filter.Value is ISubQuery sq)
                {
                    // InQuery and NotInQuery rely on Match having been given a query factory to
                    // create the sub-query's provider.
                    var queryer = query!.Create(sq.GetQueryType());
                    // Looks for rows of the sub-query's entity whose column equals this object's
                    // property value, and the sub-query's own filter is passed to And on that
                    // filter.
                    var sqFilter =
                        Filter.Create(sq.GetQueryType(), sq.GetColumn().Name, Operator.IsEqualTo, propValue);
                    var sqfilter = sq.GetFilter();
                    if (sqfilter != null) sqFilter.And(sqfilter);
                    
                    // Columns.None requests no columns, because only whether any row exists
                    // decides the result.
                    var result = queryer.Query(sqFilter, Columns.None(sq.GetQueryType()), null, null).Rows.Count > 0;
                    return filter.Operator == Operator.InQuery ? result : !result;
                }
                return false;
        }
        
        
        // A FilterConstant is resolved to a concrete value of the property type before it is
        // compared.
        var filterValue = filter.Value is FilterConstant fIterator
            ? FilterConstants.Resolve(fIterator, filter.PropertyDefinition.PropertyType)
            : filter.Value;

        filterValue = Encode(filter.PropertyDefinition.PropertyType, filterValue);

        
        // Ordering uses Comparer.Default, which treats null as less than any value. Example: a
        // property of 5 and a filter value of 3 compare as positive, so IsGreaterThan is true and
        // IsLessThan is false. Values that cannot be compared make all four ordering operators
        // false instead of throwing.
        return filter.Operator switch
        {
            Operator.IsEqualTo => Equals(propValue, filterValue),
            Operator.IsNotEqualTo => !Equals(propValue, filterValue),
            Operator.IsGreaterThan => TryCompare(propValue, filterValue, out var result) && result > 0,
            Operator.IsGreaterThanOrEqualTo => TryCompare(propValue, filterValue, out var result) && result >= 0,
            Operator.IsLessThan => TryCompare(propValue, filterValue, out var result) && result < 0,
            Operator.IsLessThanOrEqualTo => TryCompare(propValue, filterValue, out var result) && result <= 0,
            // make sure strings are never null before comparing
            Operator.BeginsWith => (propValue?.ToString() ?? "").StartsWith(filterValue?.ToString() ?? ""),
            Operator.Contains => (propValue?.ToString() ?? "").Contains(filterValue?.ToString() ?? ""),
            Operator.EndsWith => (propValue?.ToString() ?? "").EndsWith(filterValue?.ToString() ?? ""),
            Operator.Regex => Regex.IsMatch(propValue?.ToString() ?? "", filterValue?.ToString() ?? ""),
            _ => throw new($"Invalid operator {filter.Operator}")
        };
    }


    private static bool MatchFilter<T>(this Filter<T> filter, T obj, IQueryProviderFactory? query)
    {
        // IsNot negates only this node's own test, and the And and Or children in Match are not
        // inverted.
        return filter.IsNot ? !MatchOperator(filter, obj, query) : MatchOperator(filter, obj, query);
    }

    private static bool TryCompare(object? a, object? b, out int result)
    {
        try
        {
            // Comparer.Default throws ArgumentException when neither value implements IComparable,
            // or when a value's IComparable rejects the other value's type, such as an int
            // compared with a long.
            result = Comparer.Default.Compare(a, b);
            return true;
        }
        catch (ArgumentException)
        {
            result = 0;
            return false;
        }
    }

    public static bool Match<T>(this Filter<T>? filter, T obj, IQueryProviderFactory? query)
    {
        // Grouping is (this node and all Ands) or any Or, so an Or child can match even when this
        // node fails. Example: node false, Ands true and one Or true gives true. A null filter
        // matches everything.
        return (filter == null) || (filter.MatchFilter(obj, query) &&
                                    filter.Ands.All(x => x.Match(obj, query))) || filter.Ors.Any(x => x.Match(obj, query));
    }
}
