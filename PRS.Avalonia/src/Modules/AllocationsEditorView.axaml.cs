/*
 * Code-behind for a user control that loads its markup and, on a press, moves keyboard focus to
 * the pressed control.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace PRS.Avalonia.Modules;

public partial class AllocationsEditorView : UserControl
{
    public AllocationsEditorView()
    {
        InitializeComponent();
    }
    
    private void OkButton_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control control)
        {
            // Taking focus here pulls it away from whatever element held it before.
            control.Focus();
        }
    }
}
