/*
 * Code-behind for an Avalonia user control; pressing the OK button with the pointer moves keyboard
 * focus onto it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace PRS.Avalonia.Modules;

public partial class DimensionsEditorView : UserControl
{
    public DimensionsEditorView()
    {
        InitializeComponent();
    }
    
    private void OkButton_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Senders that are not controls are ignored.
        if(sender is Control c)
            c.Focus();
    }
}
