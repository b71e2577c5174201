/*
 * Opens the window and loads its deletions grid as soon as the XAML has built it.
 */
using System.Windows;
using ObmeLor.DynamicGrid;

namespace PRSServer.Forms
{
    public partial class DeletionsWindow
    {
        public DeletionsWindow()
        {
            InitializeComponent();
            Grid.Refresh(true, true);
        }
    }
}
