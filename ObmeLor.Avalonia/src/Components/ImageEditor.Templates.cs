using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ObmeLor.Avalonia.Converters;

namespace ObmeLor.Avalonia.Components;

/// <summary>
/// The templates and the converter that InitializeComponent builds the editor's view with.
/// </summary>
public partial class ImageEditor
{
    /// <summary>
    /// Adds one to the bound line thickness, for the outline drawn under the thickness preview.
    /// </summary>
    private static DoubleCalculator CreateAdd1Calculator() => new()
    {
        Constants = [1.0],
        Type = NumericCalculatorType.Sum
    };

    /// <summary>
    /// A drag handle on the canvas: a see-through box with the thumb's border, so the whole box can
    /// be dragged.
    /// </summary>
    private static FuncControlTemplate<Thumb> CreateThumbTemplate() => new((thumb, _) => new Border
    {
        Background = Brushes.Transparent,
        BorderBrush = Brushes.Gray,
        [!Border.BorderThicknessProperty] = thumb[!TemplatedControl.BorderThicknessProperty]
    });

    /// <summary>
    /// Each mode button shows its icon, sets its mode when clicked, and has the "active" class while
    /// its mode is the editor's.
    /// </summary>
    private static FuncDataTemplate<ImageEditorModeButton> CreateModeButtonTemplate() => new((modeButton, _) =>
    {
        var button = new Button
        {
            Width = 40,
            Height = 40,
            Margin = new Thickness(10),
            Content = modeButton.Content,
            CommandParameter = modeButton.Mode,
            [!Button.CommandProperty] = FromEditor("SetModeCommand")
        };
        button.BindClass("active", new Binding(nameof(ImageEditorModeButton.Active)), null!);
        return button;
    });

    private static FuncTemplate<Panel?> CreateModeButtonsPanel() =>
        new(() => new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-10) });
}
