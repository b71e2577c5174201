/*
 * Folds an array of values into one using a pairwise step that subclasses define, and exposes that
 * fold as a WPF multi-binding converter whose combining mode is set through Type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ObmeLor.WPF;

public abstract class AbstractCalculatorFunction<TValue, TType>
    where TType : struct, IComparable
{
    protected abstract TValue Calculate(TValue current, TValue next, TType type);

    public TValue Calculate(TValue[] value, TType type)
    {
        if (!value.Any())
            return default;

        var result = value.First();
        // This is a left fold: for [a, b, c] the result is Calculate(Calculate(a, b, type), c,
        // type), and a one-element array returns that element unchanged.
        result = value.Skip(1).Aggregate(result, (current, next) =>
        {
            return Calculate(current, next, type);
        });
        return result;
    }
}
    
public abstract class AbstractCalculator<TValue, TFunction, TType> : AbstractMultiConverter<TValue, TValue> 
    where TFunction: AbstractCalculatorFunction<TValue, TType>, new()
    where TType: struct, IComparable
{
    public TValue Default { get; private set; }
    public TType Type { get; set; }

    public TFunction Function { get; private set; }
    
    protected AbstractCalculator()
    {
        Default = default;
        Function = new TFunction();
    }
    
    protected override TValue Convert(IEnumerable<TValue> value, object parameter = null)
    {
        // A sequence that is already an array is reused, and a null sequence becomes empty, which
        // returns Default.
        var values = value as TValue[] ?? value?.ToArray() ?? [];
        if (Function == null || !values.Any())
            return Default;
        
        return Function.Calculate(values, Type);
    }
}
