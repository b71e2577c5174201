/*
 * Multi-value converters that compare every bound value against a single configured Value and
 * return a bool.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Avalonia.Converters;

public class AbstractMatcher<T>: AbstractMultiConverter<T, bool>
{
    public MatchComparison Comparison { get; set; }
    public MatchType Type { get; set; }
    public T Value { get; set; }

    /// <summary>
    /// For example, Value 3 with All and EqualTo gives true for 3, 3 and false for 3, 4; any other
    /// Comparison negates each test. Empty input gives false for Any and true for All.
    /// </summary>
    protected override bool Convert(IEnumerable<T> value, object? parameter = null)
    {
        return Type switch
        {
            MatchType.Any => Comparison == MatchComparison.EqualTo
                ? value.Any(x => Equals(Value, x))
                : value.Any(x => !Equals(Value, x)),
            MatchType.All => Comparison == MatchComparison.EqualTo
                ? value.All(x => Equals(Value, x))
                : value.All(x => !Equals(Value, x)),
            _ => false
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
public class DoubleMatcher : AbstractMatcher<double>
{
}
public class GuidMatcher: AbstractMatcher<Guid>{}
public class IntegerMatcher: AbstractMatcher<int>{}
