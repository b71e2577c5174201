/*
 * Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PRS.Avalonia.Modules;

public partial class JobStageEditView : UserControl
{
    public JobStageEditView()
    {
        // Builds the XAML controls; without it the view stays empty.
        InitializeComponent();
    }
}
