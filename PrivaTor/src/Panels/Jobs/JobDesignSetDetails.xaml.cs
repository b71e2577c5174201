using System.Windows.Controls;

namespace PrivaTor.Panels.Jobs
{
    /// <summary>
    /// Interaction logic for JobDesignSetDetails.xaml
    /// </summary>
    public partial class JobDesignSetDetails : UserControl
    {
        /// <summary>
        /// Shows a design preview beside its details form and material list.
        /// </summary>
        public JobDesignSetDetails()
        {
            InitializeComponent();
        }
    }
}
