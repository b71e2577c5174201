/*
 * Code-behind for a user control whose layout comes from its paired AXAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.VisualTree;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

using Components.ListView;

public partial class WarehouseQuickPickView : UserControl
{
    public WarehouseQuickPickView()
    {
        // Loads that markup; the controls it declares exist only after this call.
        InitializeComponent();
    }
}
