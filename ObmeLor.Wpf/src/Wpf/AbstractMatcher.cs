/*
 * Multi-value converters that test the bound values against the configured Value. They check
 * whether any or all of the values equal it, or differ from it. BooleanMatcher starts with Value
 * set to true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using ObmeLor.Core;

namespace ObmeLor.WPF;

public class AbstractMatcher<T> : AbstractMultiConverter<T, bool>
{

    public MatchComparison Comparison { get; set; }
    public MatchType Type { get; set; }
    public T Value { get; set; }
    protected override bool Convert(IEnumerable<T> value, object parameter = null)
    {
        // On an empty sequence Any gives false and All gives true, so an All match succeeds with
        // no values. A Type outside Any and All returns false.
        return Type switch
        {
            MatchType.Any => Comparison == MatchComparison.EqualTo
                ? value.Any(x => Equals(Value, x))
                : value.Any(x => !Equals(Value, x)),
            MatchType.All => Comparison == MatchComparison.EqualTo
                ? value.All(x => Equals(Value, x))
                : value.All(x => !Equals(Value, x)),
            _ => false,
        };
    }
    
}

public class BooleanMatcher: AbstractMatcher<bool>
{
    public BooleanMatcher()
    {
        Value = true;
    }
}

public class DoubleMatcher: AbstractMatcher<double>
{
}

public class GuidMatcher: AbstractMatcher<Guid>
{
}

public class IntegerMatcher: AbstractMatcher<int>
{
}
