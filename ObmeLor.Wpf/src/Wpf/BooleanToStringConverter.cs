using System.Windows;

namespace ObmeLor.WPF;

/// <summary>
/// Converts Boolean values to their corresponding string representations for use in data binding scenarios.
/// </summary>
/// <remarks>This converter is typically used to display user-friendly text, such as "Yes" or "No", based on the
/// value of a Boolean property in WPF or similar UI frameworks.</remarks>
public class BooleanToStringConverter : BooleanConverter<string>
{
}
