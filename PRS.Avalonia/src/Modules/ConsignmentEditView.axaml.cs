using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

/// <summary>
///     Interaction logic for ConsignmentEditView.axaml
/// </summary>
public partial class ConsignmentEditView : UserControl
{
    public ConsignmentEditView()
    {
        // Loads the compiled XAML markup; all named controls are null until this runs.
        InitializeComponent();
    }
}
