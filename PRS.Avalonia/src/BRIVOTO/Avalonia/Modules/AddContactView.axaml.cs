/*
 * Code-behind for the contact popup view; its constructor only loads the control's markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace BRIVOTO.Avalonia.Modules;
public partial class AddContactView : UserControl
{
    public AddContactView()
    {
        this.InitializeComponent();
    }
}
