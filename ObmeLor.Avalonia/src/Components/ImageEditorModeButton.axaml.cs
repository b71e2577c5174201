/*
 * A mode button for the image editor that holds its content, an Active flag and the editing mode
 * it selects. ImageEditor's mode command sets Active by comparing the chosen mode with Mode.
 */
using Avalonia;
using Avalonia.Controls;

namespace ObmeLor.Avalonia.Components;

public partial class ImageEditorModeButton: UserControl
{
    public ImageEditorModeButton()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Registered as a new property on this control, so this Content hides the Content that
    /// UserControl inherits.
    /// </summary>
    public static readonly StyledProperty<Control?> ContentProperty =
        AvaloniaProperty.Register<ImageEditorModeButton, Control?>(nameof(Content), null);

    public Control? Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public static readonly StyledProperty<bool> ActiveProperty =
        AvaloniaProperty.Register<ImageEditorModeButton, bool>(nameof(Active), false);

    public bool Active
    {
        get => GetValue(ActiveProperty);
        set => SetValue(ActiveProperty, value);
    }

    /// <summary>
    /// Defaults to ImageEditingMode.None until a mode is assigned.
    /// </summary>
    public static readonly StyledProperty<ImageEditingMode> ModeProperty =
        AvaloniaProperty.Register<ImageEditorModeButton, ImageEditingMode>(nameof(Mode),
            ImageEditingMode.None);

    public ImageEditingMode Mode
    {
        get => GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }
}
