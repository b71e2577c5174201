/*
 * Avalonia user control whose constructor builds its markup-defined layout.
 */
using Avalonia.Controls;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules
{
    public partial class EditQuoteView : UserControl
    {
        public EditQuoteView()
        {
            // Loads the markup; named child controls exist only after this call.
            InitializeComponent();
        }
    }

    
}
