/*
 * Code-behind for the message dialog view; it only loads its markup.
 */
using Avalonia.Controls;

namespace ObmeLor.Avalonia.Dialogs
{
    public partial class MessageDialogView : UserControl
    {
        public MessageDialogView()
        {
            InitializeComponent();
        }
    }
}
