/*
 * Code-behind that loads the equipment maps menu view's XAML layout.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules
{
    public partial class EquipmentMapsMenuView : UserControl
    {
        public EquipmentMapsMenuView()
        {
            InitializeComponent();
        }
    }
}
