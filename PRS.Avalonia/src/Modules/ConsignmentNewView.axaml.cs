/*
 * Code-behind for the new-consignment screen; it only loads its markup.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class ConsignmentNewView : UserControl
{
    public ConsignmentNewView()
    {
        InitializeComponent();
    }
}
