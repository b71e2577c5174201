/*
 * Avalonia user control whose layout comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;

namespace PRS.Avalonia.Modules
{
    public partial class ManufacturingPacketDetailsView : UserControl
    {
        public ManufacturingPacketDetailsView()
        {
            // Builds the XAML-defined content; without this call the control stays empty.
            InitializeComponent();
        }
    }
}
