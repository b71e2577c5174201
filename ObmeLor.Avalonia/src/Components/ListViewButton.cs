/*
 * Defines a templated control that exposes an image, title, description, alert text and a command
 * as styled properties. The class has no logic of its own: how these values appear and when
 * Command runs depend on the control template that binds to them. The three text properties
 * default to an empty string, so bindings to them start from "" rather than null.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Components;

public class ListViewButton : TemplatedControl
{
    public static readonly StyledProperty<IImage?> ImageProperty =
        AvaloniaProperty.Register<ListViewButton, IImage?>(nameof(Image));

    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<ListViewButton, string>(nameof(Title), defaultValue: "");

    public static readonly StyledProperty<string> DescriptionProperty =
        AvaloniaProperty.Register<ListViewButton, string>(nameof(Description), defaultValue: "");

    public static readonly StyledProperty<string> AlertProperty =
        AvaloniaProperty.Register<ListViewButton, string>(nameof(Alert), defaultValue: "");

    /// <summary>
    /// Stored alongside Command; nothing in this class passes it to the command or invokes either
    /// one.
    /// </summary>
    public static readonly StyledProperty<object?> CommandParameterProperty =
        AvaloniaProperty.Register<ListViewButton, object?>(nameof(CommandParameter));

    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<ListViewButton, ICommand?>(nameof(Command));

    public IImage? Image
    {
        get => GetValue(ImageProperty);
        set => SetValue(ImageProperty, value);
    }

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public string Alert
    {
        get => GetValue(AlertProperty);
        set => SetValue(AlertProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public ICommand? Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    /// <summary>
    /// Every property starts from its registered default, so the constructor has nothing to set.
    /// </summary>
    public ListViewButton()
    {
        
    }
}
