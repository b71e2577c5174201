using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class EquipmentListView : UserControl
{
    public EquipmentListView()
    {
        // InitializeComponent loads the paired XAML; named controls stay null until it runs.
        InitializeComponent();
    }
}
