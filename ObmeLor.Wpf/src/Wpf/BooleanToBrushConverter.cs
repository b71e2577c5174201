using System;
using System.Windows.Media;

namespace ObmeLor.WPF;

/// <summary>
/// Converts Boolean values to brush instances for use in data binding scenarios, such as setting background colors
/// based on true or false states.
/// </summary>
public class BooleanToBrushConverter : BooleanConverter<Brush>
{

}
