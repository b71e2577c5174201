/*
 * Code-behind for the equipment module page; its constructor only loads the markup.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using ObmeLor.Avalonia;
using SkiaSharp;

namespace PRS.Avalonia.Modules;
public partial class EquipmentModuleView : UserControl
{
    public EquipmentModuleView()
    {
        InitializeComponent();
    }
    
}
