using System.Windows;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Interaction logic for MainResources.xaml
    /// </summary>
    public partial class MainResources : ResourceDictionary
    {
        /// <summary>
        /// InitializeComponent loads the dictionary's XAML resources; x:Class requires this
        /// constructor.
        /// </summary>
        public MainResources()
        {
            InitializeComponent();
        }
    }
}
