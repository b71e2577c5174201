/*
 * Avalonia user control whose layout is defined in paired markup.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules
{
    public partial class AddCustomerView : UserControl
    {
        public AddCustomerView()
        {
            // Builds the controls from that markup.
            InitializeComponent();
        }
    }
}
