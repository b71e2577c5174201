/*
 * A user control whose constructor builds its layout from companion markup.
 */
using Avalonia.Controls;
using ObmeLor.Avalonia.Platform.Barcodes;

namespace PRS.Avalonia.Components;

public partial class ScannerView : UserControl
{
    public ScannerView()
    {
        InitializeComponent();
    }
}
