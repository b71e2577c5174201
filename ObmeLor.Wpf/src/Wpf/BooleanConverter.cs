using System;

namespace ObmeLor.WPF;

/// <summary>
/// Provides functionality for converting Boolean values to a specified type and back.
/// </summary>
/// <remarks>Use BooleanConverter<T> to map boolean values to desired output values and reverse the conversion.
/// This is particularly useful in data binding scenarios where values need to be translated between boolean and another
/// type, such as controlling UI element visibility or enabling features based on a Boolean state.</remarks>
/// <typeparam name="T">The type to which Boolean values are converted.</typeparam>
public class BooleanConverter<T> : AbstractConverter<bool, T>
{
    /// <summary>
    /// Both values default to default(T) until set.
    /// </summary>
    public T TrueValue { get; set; }
    public T FalseValue { get; set; } 
        
    public override T Convert(bool value)
    {
        return value ? TrueValue : FalseValue;
    }

    /// <summary>
    /// Any value that is not equal to TrueValue, including null, converts back to false.
    /// </summary>
    public override bool Deconvert(T value)
    {
        return Equals(value, TrueValue);
    }
}
