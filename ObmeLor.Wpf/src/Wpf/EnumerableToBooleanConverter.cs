using System;
using System.Collections;
using System.Linq;

namespace ObmeLor.WPF;

/// <summary>
/// Provides a converter that transforms collections of values to Boolean values for use in data binding scenarios.
/// </summary>
/// <remarks>EnumerableToBooleanConverter evaluates whether a collection contains any items, returning a
/// configurable Boolean value based on the result. This converter is useful for enabling or disabling UI elements
/// depending on whether data is present in a collection.</remarks>
public class EnumerableToBooleanConverter : AbstractConverter<IEnumerable, bool>
{
    /// <summary>
    /// Returned when the collection has at least one item. Null or empty collections give the
    /// opposite.
    /// </summary>
    public bool Value { get; set; } = true;
    public override bool Convert(IEnumerable value)
    {
        if (value == null)
            return !Value;
            
        // Reads at most one item, so large or lazy sequences are not fully enumerated.
        return value.Cast<object>().GetEnumerator().MoveNext() ? Value : !Value;
    }
}
