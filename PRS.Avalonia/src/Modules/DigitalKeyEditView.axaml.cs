/*
 * Code-behind for a user control whose constructor only loads its content from the paired markup.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.VisualTree;
using ObmeLor.Avalonia;

namespace PRS.Avalonia.Modules;

public partial class DigitalKeyEditView : UserControl
{
    public DigitalKeyEditView()
    {
        // Builds the control tree from markup, so named child controls are unavailable before this
        // call.
        InitializeComponent();
    }
}
