/*
 * Code-behind for the option dialog view, which only loads its markup.
 */
using Avalonia.Controls;

namespace ObmeLor.Avalonia.Dialogs;

public partial class OptionDialogView: UserControl
{
    public OptionDialogView()
    {
        InitializeComponent();
    }
}
