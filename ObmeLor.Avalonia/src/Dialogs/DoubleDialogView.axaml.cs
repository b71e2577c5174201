/*
 * Code-behind user control whose constructor only loads its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ObmeLor.Avalonia.Dialogs;

public partial class DoubleDialogView : UserControl
{
    public DoubleDialogView()
    {
        InitializeComponent();
    }
}
