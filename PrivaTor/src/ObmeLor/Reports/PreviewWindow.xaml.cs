/*
 * Themed window that only loads its XAML-defined content when constructed.
 */
using ObmeLor.Wpf;

namespace ObmeLor.Reports;

public partial class PreviewWindow: ThemableWindow{
    public PreviewWindow()
    {
        InitializeComponent();
    }
}
