using System;
using System.Windows;

namespace ObmeLor.WPF;

/// <summary>
/// Converts Boolean values to grid length values for use in WPF data binding scenarios.
/// </summary>
public class BooleanToGridLengthConverter : BooleanConverter<GridLength>
{

}
