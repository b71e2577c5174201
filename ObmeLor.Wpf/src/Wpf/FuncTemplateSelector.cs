using System;
using System.Windows;
using System.Windows.Controls;

namespace ObmeLor.WPF;

/// <summary>
/// A template selector whose template shows, for each item, the element a function makes.
/// </summary>
public class FuncTemplateSelector : DataTemplateSelector
{
    private readonly Func<object, DependencyObject, FrameworkElement?> _select;

    public FuncTemplateSelector(Func<object, DependencyObject, FrameworkElement?> select)
    {
        _select = select;
    }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        => TemplateGenerator.CreateDataTemplate(() => _select(item, container));
}
