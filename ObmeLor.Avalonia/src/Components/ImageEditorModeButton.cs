using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObmeLor.Avalonia.Components;

/// <summary>
/// One mode button of the editor's toolbar: its mode, its icon, and whether it is the active mode.
/// The editor's mode button template shows it.
/// </summary>
public partial class ImageEditorModeButton(ImageEditingMode mode, Control content, bool active) : ObservableObject
{
    public ImageEditingMode Mode { get; } = mode;

    public Control Content { get; } = content;

    [ObservableProperty]
    private bool _active = active;
}
