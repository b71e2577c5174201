/*
 * A dialog whose Caption and Text properties read and write the heading label and the editor box
 * directly. OK and Cancel set DialogResult to true or false and close the window.
 */
using System.Windows;
using System.Windows.Controls;

using ObmeLor.Wpf;
using ObmeLor.WPF;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Interaction logic for NotePopup.xaml
    /// </summary>
    public partial class NotePopup : ThemableWindow
    {
        public NotePopup()
        {
            InitializeComponent();
        }
        
        public string Caption
        {
            get => (string)Heading.Content;
            set => Heading.Content = value;
        }
        public string Text
        { 
            get => Editor.Text;
            set => Editor.Text = value;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult is only valid when the window was opened with ShowDialog.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
