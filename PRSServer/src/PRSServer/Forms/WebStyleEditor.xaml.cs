/*
 * Opens the web style editor and loads its WebStyles grid once the XAML has created it.
 */
using System.Windows;

namespace PRSServer.Forms
{
    public partial class WebStyleEditor
    {
        public WebStyleEditor()
        {
            InitializeComponent();
            WebStyles.Refresh(true, true);
        }
    }
}
