using PRS.Shared;
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor
{
    public partial class QuickTask : ObmeLor.Wpf.ThemableWindow
    {
        public QuickTask()
        {
            InitializeComponent();
        }
        
        public string TaskTitle => TitleEdit.Text;
        public string Description => Editor.Text;
        
        /// <summary>
        /// DialogResult is the only result; callers read TaskTitle and Description afterwards.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
