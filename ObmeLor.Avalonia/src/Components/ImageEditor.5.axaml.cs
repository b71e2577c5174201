/*
 * An image editing surface. Its constructor creates the command that switches editing mode and
 * attaches the pointer and key handlers. SetModeCommand stores the new mode, marks as active each
 * mode button whose Mode equals it, and clears Active on all the others. Pointer handlers are
 * added to both the background image and the ink canvas with tunnelling routing, so they see
 * events before child elements do.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Components;

public partial class ImageEditor : UserControl
{
    public ImageEditor()
    {
        InitializeComponent();
        SetModeCommand = new RelayCommand<ImageEditingMode>(mode =>
        {
            Mode = mode;
            // ModeButtons defaults to null, so the buttons must be assigned before the command
            // runs.
            foreach (var button in ModeButtons)
            {
                button.Active = mode == button.Mode;
            }
        });
        
        BackgroundImage.AddHandler(PointerPressedEvent, OnCanvasPressed, RoutingStrategies.Tunnel);
        BackgroundImage.AddHandler(PointerMovedEvent, OnCanvasMoved, RoutingStrategies.Tunnel);
        BackgroundImage.AddHandler(PointerReleasedEvent, OnCanvasReleased, RoutingStrategies.Tunnel);
        InkCanvas.AddHandler(PointerPressedEvent, OnCanvasPressed, RoutingStrategies.Tunnel);
        InkCanvas.AddHandler(PointerMovedEvent, OnCanvasMoved, RoutingStrategies.Tunnel);
        InkCanvas.AddHandler(PointerReleasedEvent, OnCanvasReleased, RoutingStrategies.Tunnel);
        // Key presses anywhere inside the editor reach CheckKeyPress in the tunnel phase, before
        // the focused child gets them.
        AddHandler(KeyDownEvent, CheckKeyPress, RoutingStrategies.Tunnel);
    }

    public static readonly StyledProperty<ObservableCollection<ImageEditorModeButton>?> ModeButtonsProperty =
        AvaloniaProperty.Register<ImageEditor, ObservableCollection<ImageEditorModeButton>?>(nameof(ModeButtons), null);

    public ObservableCollection<ImageEditorModeButton>? ModeButtons
    {
        get => GetValue(ModeButtonsProperty);
        set => SetValue(ModeButtonsProperty, value);
    }

    public IRelayCommand? UndoCommand { get; set; }

    public IRelayCommand? RedoCommand { get; set; }
    
    public IRelayCommand<ImageEditingMode>? SetModeCommand { get; set; }
}
