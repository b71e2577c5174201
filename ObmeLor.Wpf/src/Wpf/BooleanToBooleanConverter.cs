using System;

namespace ObmeLor.WPF;

/// <summary>
/// Converts Boolean values to Boolean values, optionally inverting the result.
/// </summary>
/// <remarks>Use BooleanToBooleanConverter to map input Boolean values to output Boolean values in data binding
/// scenarios where inversion is required. This converter is useful for cases such as enabling or disabling UI elements
/// based on a Boolean property.</remarks>
public class BooleanToBooleanConverter : AbstractConverter<bool,bool>
{
    /// <summary>
    /// When Invert is set, both directions negate the value, so two-way bindings stay consistent.
    /// </summary>
    public bool Invert { get; set; } = false;
    public override bool Convert(bool value)
    {
        return Invert ? !value : value;
    }

    public override bool Deconvert(bool value)
    {
        return Invert ? !value : value;
    }
}
