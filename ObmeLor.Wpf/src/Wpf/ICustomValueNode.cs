/*
 * Defines a filter value node that holds a nullable CustomFilterValue and exposes its WPF element.
 * It raises ValueChanged with itself and the new value.
 */
using ObmeLor.Core;
using System.Windows;

namespace ObmeLor.Wpf
{
    public interface ICustomValueNode
    {
        public delegate void ValueChangedHandler(ICustomValueNode sender, CustomFilterValue? value);

        CustomFilterValue? Value { get; set; }

        FrameworkElement FrameworkElement { get; }

        event ValueChangedHandler? ValueChanged;
    }
}
