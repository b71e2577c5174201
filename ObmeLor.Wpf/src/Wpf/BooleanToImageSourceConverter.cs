using System;
using System.Windows;
using System.Windows.Media;

namespace ObmeLor.WPF;

/// <summary>
/// Converts Boolean values to ImageSource objects for use in WPF data binding scenarios.
/// </summary>
/// <remarks>This converter is typically used to switch between two images based on a Boolean property, such as
/// indicating active or inactive states in a user interface. It can be applied to WPF controls that bind to
/// ImageSource properties and require dynamic changes between images.</remarks>
public class BooleanToImageSourceConverter : BooleanConverter<ImageSource>
{

}
