using System;
using System.Windows;
using System.Windows.Controls;

namespace ObmeLor.WPF;

/// <summary>
/// Builds templates in code: each instance of the template shows what the factory returns.
/// </summary>
public static class TemplateGenerator
{
    private sealed class TemplateGeneratorControl : ContentControl
    {
        /// <summary>
        /// Setting the factory runs it at once and puts the result in Content; a null factory
        /// leaves Content null.
        /// </summary>
        internal static readonly DependencyProperty FactoryProperty = DependencyProperty.Register(
            "Factory", typeof(Func<object?>), typeof(TemplateGeneratorControl),
            new PropertyMetadata(null, (d, e) => ((TemplateGeneratorControl)d).Content = ((Func<object?>?)e.NewValue)?.Invoke()));
    }

    public static FrameworkElementFactory CreateFactory(Func<object?> factory)
    {
        var result = new FrameworkElementFactory(typeof(TemplateGeneratorControl));
        result.SetValue(TemplateGeneratorControl.FactoryProperty, factory);
        return result;
    }

    public static DataTemplate CreateDataTemplate(Func<object?> factory) => new() { VisualTree = CreateFactory(factory) };

    /// <summary>
    /// controlType becomes the template's TargetType.
    /// </summary>
    public static ControlTemplate CreateControlTemplate(Type controlType, Func<object?> factory) => new(controlType) { VisualTree = CreateFactory(factory) };
}
