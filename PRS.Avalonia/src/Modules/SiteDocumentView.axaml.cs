/*
 * Code-behind for the PDF viewer view, which only loads its markup.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class SiteDocumentView : UserControl
{
    public SiteDocumentView() { InitializeComponent(); }
}
