/*
 * Avalonia user control whose content comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;

namespace BRIVOTO.Avalonia.Modules
{
    public partial class MeetingsView : UserControl
    {
        public MeetingsView()
        {
            // Builds the markup-defined controls; named controls exist only after this.
            InitializeComponent();
        }
    }
}
