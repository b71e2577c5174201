/*
 * Avalonia user control whose content comes entirely from its XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class WarehouseTransferEditView : UserControl
{
    public WarehouseTransferEditView()
    {
        // Builds the XAML-defined visual tree; named children are unset before this.
        InitializeComponent();
    }
}
