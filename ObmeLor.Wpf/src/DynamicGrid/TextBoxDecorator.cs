/*
 * Makes the child's Height follow the decorator's own ActualHeight through a one-way binding. When
 * measured with unbounded height, the decorator reports the child's MinHeight instead of its
 * natural height, so it asks only for that minimum.
 */
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using ObmeLor.Core;
using ObmeLor.WPF;

using Microsoft.Xaml.Behaviors;
using Microsoft.Xaml.Behaviors.Core;

namespace ObmeLor.DynamicGrid;

public class TextBoxDecorator : Decorator
{
    public override UIElement Child
    {
        get => base.Child;
        set
        {
            // Tidy up the previous child (if needed).
            if (base.Child is { } oldChild)
            {
                // Only a binding sourced from this decorator is cleared, so a Height binding set
                // elsewhere on the removed child survives.
                if (BindingOperations.GetBinding(oldChild, HeightProperty) is { } childBinding && childBinding.Source == this)
                    BindingOperations.ClearBinding(oldChild, HeightProperty);
            }

            // Assign the new child, which may be null.
            base.Child = value;

            // Setup the binding if there is a child and no existing binding.
            if (value is not null && BindingOperations.GetBinding(value, HeightProperty) is null)
            {
                // Skipped when the child already has its own Height binding, which then stays in
                // charge.
                BindingOperations.SetBinding(value, HeightProperty, new Binding
                {
                    Source = this,
                    Path = new PropertyPath(ActualHeightProperty),
                    Mode = BindingMode.OneWay
                });
            }
        }
    }

    protected override Size MeasureOverride(Size constraint)
    {
        var size = base.MeasureOverride(constraint);

        // A child with MinHeight 50 measured under infinite height reports 50, and a child that is
        // not a FrameworkElement reports 0. A finite constraint keeps the base size.
        if (double.IsInfinity(constraint.Height))
            size.Height = (Child as FrameworkElement)?.MinHeight ?? 0;

        return size;
    }
}
