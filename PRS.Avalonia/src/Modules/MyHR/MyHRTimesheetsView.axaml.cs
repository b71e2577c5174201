/*
 * Avalonia user control with no logic of its own beyond loading its markup.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia;

namespace PRS.Avalonia.Modules.MyHR
{
    
    public partial class MyHRTimesheetsView : UserControl
    {

        public MyHRTimesheetsView()
        {
            // Named child controls from the markup exist only after this call.
            InitializeComponent();
        }
    }
}
