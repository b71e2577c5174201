/*
 * Abstract base for editors: subclasses define Value and IsEnabled.
 */
using System.Windows.Controls;

namespace ObmeLor.DynamicGrid;

public abstract class ValueNode : ContentControl
{
    public abstract object? Value { get; set; }
    public abstract bool IsEnabled { get; set; }
}
