/*
 * Code-behind for a user control whose constructor loads its paired markup layout.
 */
using Avalonia.Controls;

namespace BRIVOTO.Avalonia.Modules
{
    public partial class SiteDocumentsFilterView : UserControl
    {
        public SiteDocumentsFilterView()
        {
            InitializeComponent();
        }
    }
}
