/*
 * Multi-value converters that return true only when all bound values are one and the same value;
 * the subclasses just fix the element type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.WPF;

public abstract class AbstractComparer<T>: AbstractMultiConverter<T, bool>
{
    protected override bool Convert(IEnumerable<T> value, object parameter = null)
    {
        // A null input yields null, which is not 1, so false; an empty sequence has zero distinct
        // values and also gives false.
        return value?.Distinct().Count() == 1;
    }

}

public class BooleanComparer : AbstractComparer<bool>
{
}

public class GuidComparer : AbstractComparer<Guid>
{
}

public class IntegerComparer : AbstractComparer<int>
{
}

public class StringComparer : AbstractComparer<string>
{
}
