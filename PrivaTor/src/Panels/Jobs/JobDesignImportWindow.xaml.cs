using System.Windows;

namespace PrivaTor.Panels.Jobs
{
    /// <summary>
    /// Interaction logic for JobDesignImportWindow.xaml
    /// </summary>
    public partial class JobDesignImportWindow : Window
    {
        /// <summary>
        /// Hosts one tab per design set in the DesignSets tab control.
        /// </summary>
        public JobDesignImportWindow()
        {
            InitializeComponent();
        }
    }
}
