/*
 * Reduces the values of a multi-binding to a single value. The base converter passes the typed
 * items to Convert, which turns them into an array. It then hands the array to the TFunction
 * created in the constructor, together with the current Type setting. When there are no items, it
 * returns Default instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Avalonia.Converters;

public abstract class AbstractCalculator<TValue,TFunction,TType> : AbstractMultiConverter<TValue,TValue>
    where TFunction : AbstractCalculatorFunction<TValue,TType>, new()
    where TType : struct, IComparable     // Cannot constraint to unmanaged as derivitave has to be specified.
{
    protected AbstractCalculator()
    {
        Default = default;
        Function = new TFunction();
    }
    public TValue Default { get; private set; }
    public TType Type { get; set; }
    public TFunction Function { get; private set; }

    protected override TValue Convert(IEnumerable<TValue> value, object parameter = null)
    {
        // An incoming array is reused as is, any other sequence is copied, and a null sequence
        // becomes an empty array.
        var array = value is TValue[] ? value as TValue[] : value?.ToArray() ?? new TValue [0];
        
        if (Function == null || array.Any() == false)
            return Default;

        return Function.Calculate(array, Type);
    }
    
}
