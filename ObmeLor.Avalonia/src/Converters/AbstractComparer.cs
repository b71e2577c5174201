using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Data.Converters;

namespace ObmeLor.Avalonia.Converters;

/// <summary>
///     Converts a set of values.
/// </summary>
/// <typeparam name="T">Type of the values to compare.</typeparam>
public abstract class AbstractComparer<T>: AbstractMultiConverter<T,bool>
{

    /// <summary>
    /// True only when every bound value is the same. An empty set gives 0 distinct values and so
    /// returns false, and so does a null input.
    /// </summary>
    protected override bool Convert(IEnumerable<T> value, object? parameter = null)
    {
        if (value == null)
            return false;
        return value.Distinct().Count() == 1;
    }
}
public class BooleanComparer: AbstractComparer<bool>
{
}
public class GuidComparer: AbstractComparer<Guid>
{
}
public class IntegerComparer : AbstractComparer<int>
{
}

public class StringComparer : AbstractComparer<string>
{
}
