/*
 * Folds an array from left to right with the subclass's pairwise Calculate, seeded with the first
 * element. For [a, b, c] the result is Calculate(Calculate(a, b, type), c, type), a single element
 * is returned as it is, and an empty array gives default.
 */
using System;
using System.Linq;

namespace ObmeLor.Avalonia.Converters;

public abstract class AbstractCalculatorFunction<TValue,TType>  
    where TType:struct, IComparable
{
    protected abstract TValue Calculate(TValue current, TValue next, TType type);
    public TValue Calculate(TValue[] value, TType type)
    {
        if (!value.Any())
            return default;
        var start = value.First();
        var result = value.Skip(1).Aggregate(start, 
            (current,next) => Calculate(current,next,type));
        return result;
    }
}
