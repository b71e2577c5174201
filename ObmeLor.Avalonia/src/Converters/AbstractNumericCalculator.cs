/*
 * Base for numeric calculators that put an optional fixed list of Constants ahead of the bound
 * values before the inherited calculation runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Data.Converters;

namespace ObmeLor.Avalonia.Converters;

public abstract class AbstractNumericCalculator<TValue, TFunction> : AbstractCalculator<TValue, TFunction, NumericCalculatorType> where TFunction: AbstractCalculatorFunction<TValue, NumericCalculatorType>, new()
{
    [JetBrains.Annotations.CanBeNull] public abstract TValue[] Constants{ get; set; }
    
    protected override TValue Convert(IEnumerable<TValue> value, object? parameter = null)
    {
        var values = value as TValue[] ?? value.ToArray();
        // With Constants 10 and bound values 2, 3, the sequence passed on is 10, 2, 3; null
        // Constants passes the values alone.
        var newValues = Constants == null ? values : Constants.Concat(values.ToArray());
        return base.Convert(newValues, parameter);
    }
}
