using System.Windows;
using System.Windows.Controls;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for CalendarBlock.xaml
    /// </summary>
    public partial class CalendarBlock : UserControl
    {
        /// <summary>
        /// The control has no content of its own beyond an empty grid.
        /// </summary>
        public CalendarBlock()
        {
            InitializeComponent();
        }
    }
}
