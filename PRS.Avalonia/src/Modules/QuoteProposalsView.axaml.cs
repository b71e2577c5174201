/*
 * Code-behind for the quote proposals view; it only loads its markup.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules
{
    public partial class QuoteProposalsView : UserControl
    {
        public QuoteProposalsView()
        {
            InitializeComponent();
        }
    }
}
