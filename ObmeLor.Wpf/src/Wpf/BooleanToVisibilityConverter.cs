using ObmeLor.Clients;
using ObmeLor.Core;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObmeLor.WPF;

/// <summary>
/// Converts Boolean values to and from Windows.Visibility values for use in data binding scenarios.
/// </summary>
/// <remarks>This converter is typically used in XAML to control the visibility of UI elements based on a Boolean
/// property. It can be constructed with custom Visibility values for true and false, or used with the default
/// values of the Visibility type.</remarks>
public class BooleanToVisibilityConverter : BooleanConverter<Visibility>
{
    /// <summary>
    /// Initializes a new instance of the BooleanToVisibilityConverter class.
    /// </summary>
    public BooleanToVisibilityConverter() { }

    /// <summary>
    /// Initializes a new instance of the BooleanToVisibilityConverter class using the specified visibility values for
    /// true and false boolean inputs.
    /// </summary>
    /// <param name="trueValue">The Visibility value to return when the boolean input is true.</param>
    /// <param name="falseValue">The Visibility value to return when the boolean input is false.</param>
    public BooleanToVisibilityConverter(Visibility trueValue, Visibility falseValue)
    {
        // The parameterless constructor leaves both values at default(Visibility), which is
        // Visible.
        TrueValue = trueValue;
        FalseValue = falseValue;
    }
}
