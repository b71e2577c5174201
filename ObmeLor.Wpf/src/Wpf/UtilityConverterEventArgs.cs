using System;

namespace ObmeLor.WPF;

/// <summary>
/// Carries the value and converter parameter of a conversion that is about to take place.
/// </summary>
public class UtilityConverterEventArgs : EventArgs
{
    /// <summary>
    /// Holds the value after the cast to the converter's input type, not the raw bound object.
    /// </summary>
    public object Value { get; private set; }
    public object Parameter { get; private set; }

    public UtilityConverterEventArgs(object value, object parameter)
    {
        Value = value;
        Parameter = parameter;
    }
}
