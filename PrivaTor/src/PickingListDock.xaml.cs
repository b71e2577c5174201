/*
 * Dock panel with two stacked grids: the employee's picking lists, and the items of the selected
 * list. Setup must run before selection or Refresh have any effect, since both grids are created
 * there. Selecting a list points the item grid at that list's id and shows its request text. Both
 * are disabled when nothing is selected.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;

// ReSharper disable SuggestVarOrType_BuiltInTypes
// ReSharper disable SuggestVarOrType_SimpleTypes
// ReSharper disable SuggestVarOrType_Elsewhere

namespace PrivaTor;

public partial class PickingListDock : UserControl, IDockPanel
{
    private MyPickingListsList _pickingLists;
    private MyPickingListItems _pickingListItems;
    private PickingList _pickingList;

    public PickingListDock()
    {
        InitializeComponent();
    }

    public void Setup()
    {
        _pickingLists = new MyPickingListsList { Margin = new Thickness(0, 2, 0, 0) };
        _pickingLists.OnSelectItem += PickingLists_OnOnSelectItem;

        _grid.Children.Add(_pickingLists);
        _pickingLists.Refresh(true, false);

        _pickingListItems = new MyPickingListItems
        {
            Margin = new Thickness(0, 2, 0, 0)
        };
        // Grid row 2 places the items under the lists grid and the controls between them.
        _pickingListItems.SetValue(Grid.RowProperty, 2);

        _grid.Children.Add(_pickingListItems);
        _pickingListItems.Refresh(true, false);
    }

    public void Refresh()
    {
        // Does nothing until Setup has created the lists grid.
        _pickingLists?.Refresh(false, true);
    }

    private void PickingLists_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        if (_pickingLists == null || _pickingListItems == null) return;
        // Only the first selected row is used. With no selection the id falls back to Guid.Empty
        // and the request text is cleared.
        _pickingList = e.Rows?.FirstOrDefault()?.ToObject<PickingList>();
        _pickingListItems.RequisitionID = _pickingList?.ID ?? Guid.Empty;
        _pickingListItems.Refresh(false, true);
        _pickingListItems.IsEnabled = _pickingList != null;
        _request.Text = _pickingList?.Request ?? "";
        _request.IsEnabled = _pickingList != null;
    }
}
