/*
 * Hosts the LocationForm layout; the code here initializes its components and wires the OK and
 * Cancel click handlers.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor.Forms
{
    /// <summary>
    /// Interaction logic for LocationForm.xaml
    /// </summary>
    public partial class LocationForm : ObmeLor.Wpf.ThemableWindow
    {
        public LocationForm()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
