/*
 * Code-behind for a user control that loads its markup-defined layout on construction.
 */
using Avalonia.Controls;

namespace BRIVOTO.Avalonia.Components;

public partial class DocumentPageView : UserControl
{
    public DocumentPageView()
    {
        InitializeComponent();
    }
}
