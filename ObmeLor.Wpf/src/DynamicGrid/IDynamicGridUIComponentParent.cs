/*
 * Declares what a grid UI component calls back into on its owning grid. This covers filter and
 * sort permission, row styling, selection, keys, column menus, editor customisation, cell double
 * clicks, action columns, drag and drop, row moves and data updates. The generic form adds typed
 * object updates for grids bound to a BaseObject type.
 */
using System.Collections.Generic;
using ObmeLor.Core;
using System.Windows;
using System.Windows.Controls;
using DragEventArgs = System.Windows.DragEventArgs;


namespace ObmeLor.DynamicGrid;

public interface IDynamicGridUIComponentParent : IBaseDynamicGrid
{
    bool IsRefreshing { get; }

    bool CanFilter();
    
    bool CanSort();
    
    DynamicGridRowStyleSelector RowStyleSelector { get; }
    
    void BeforeSelection(DynamicGridSelectionChangingEventArgs args);
    
    void SelectItems(CoreRow[] rows);
    
    void HandleKey(System.Windows.Input.KeyEventArgs args);

    void LoadColumnsMenu(ContextMenu menu);

    BaseEditor CustomiseEditor(DynamicGridColumn column, BaseEditor editor);
    
    void DoubleClickCell(CoreRow row, DynamicColumnBase column);

    void ExecuteActionColumn(DynamicActionColumn column, CoreRow[] rows);

    void OpenColumnMenu(DynamicColumnBase column, bool isheader);

    void UpdateRecordCount(int count);

    bool IsDirectEditMode();

    /// <summary>
    /// DragEventArgs is aliased to System.Windows.DragEventArgs, so DragOver and Drop take WPF drag
    /// arguments.
    /// </summary>
    void DragOver(object sender, DragEventArgs e);

    void Drop(object sender, DragEventArgs e);

    void DragStart(object sender, CoreRow[] rows);

    void MoveRows(CoreRow[] rows, int index);

    void UIFilterChanged(object sender);

    void UpdateData(CoreRow row, string changedColumn, Dictionary<CoreColumn, object> updates);
}

public interface IDynamicGridUIComponentParent<T> : IDynamicGridUIComponentParent, IDynamicGrid<T> where T : BaseObject, new()
{
    /// <summary>
    /// Overloads the non-generic UpdateData and also receives the typed object behind the row.
    /// </summary>
    void UpdateData(T obj, CoreRow row, string changedColumn, Dictionary<CoreColumn, object> updates);

    /// <summary>
    /// Changes are keyed by column name string, whereas UpdateData keys its updates by CoreColumn.
    /// </summary>
    void EntityChanged(T obj, CoreRow row, string changedColumn, Dictionary<string, object> changes);

}
