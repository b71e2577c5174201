/*
 * Code-behind for a user control whose constructor builds its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PRS.Avalonia.Components.ListView;
using PRSClasses;

namespace PRS.Avalonia.Modules;

public partial class AddPickingListItemView : UserControl
{
    public AddPickingListItemView()
    {
        InitializeComponent();
    }
}
