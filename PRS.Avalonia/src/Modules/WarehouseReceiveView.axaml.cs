/*
 * Code-behind whose constructor only loads the control's markup through InitializeComponent.
 */
using Avalonia.Controls;
using ObmeLor.Avalonia;

namespace PRS.Avalonia.Modules;

public partial class WarehouseReceiveView : UserControl
{
    public WarehouseReceiveView()
    {
        InitializeComponent();
    }
}
