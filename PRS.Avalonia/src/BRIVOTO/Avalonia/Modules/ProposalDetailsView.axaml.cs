/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
namespace BRIVOTO.Avalonia.Modules;

using global::Avalonia.Controls;

public partial class ProposalDetailsView : UserControl
{
    public ProposalDetailsView()
    {
        InitializeComponent();
    }
}
