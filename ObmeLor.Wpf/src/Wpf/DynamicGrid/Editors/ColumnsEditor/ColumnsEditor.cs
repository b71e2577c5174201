/*
 * A grid for editing an ordered list of column names for one type. The constructor builds a sorted
 * list of that type's serializable property names as the allowed choices, and fills the rows from
 * the columns passed in. Adding and editing rows both open a selector limited to those choices.
 * Dragging rows reorders them, or copies them in copy mode. GetColumns turns the rows, in their
 * current order, back into an IColumns for the same type.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace ObmeLor.Wpf.DynamicGrid.Editors.ColumnsEditor;

/// <summary>
/// One row of the editor, holding a single column name; the same name may appear in more than one
/// row.
/// </summary>
internal class ColumnsEditorItem : BaseObject
{
    public string ColumnName { get; set; } = "";
}

class ColumnsEditorGrid : DynamicItemsListGrid<ColumnsEditorItem>
{
    private readonly Type Type;
    /// <summary>
    /// Sorted names of the type's serializable properties, fixed at construction; these are the
    /// only names the selector offers.
    /// </summary>
    private readonly string[] ColumnNames;
    public ColumnsEditorGrid(Type type, IColumns columns)
    {
        Type = type;
        var columnNames = DatabaseSchema.Properties(Type)
            .Where(x => x.IsSerializable)
            .Select(x => x.Name)
            .ToList();
        columnNames.Sort();
        ColumnNames = columnNames.ToArray();
            
        this.Items.AddRange(columns.ColumnNames().Select(x => new ColumnsEditorItem { ColumnName = x }));
    }

    public IColumns GetColumns()
    {
        // Columns are added in row order, so reordering the rows changes the order of the result.
        return Columns.Create(Type).Add(Items.Select(x => x.ColumnName));
    }
    
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // Options are cleared first, so only the flags set below apply to this grid.
        options.Clear();
        options.RecordCount = true;
        options.MultiSelect = true;
        options.AddRows = true;
        options.DeleteRows = true;
        options.EditRows = true;
        options.ReorderRows = true;
    }
    
    protected override void MoveRows(CoreRow[] rows, int index, bool isCopy)
    {
        var dragItems = LoadItems(rows);
        // The target item is taken by reference before any removal, because removing the dragged
        // rows shifts indexes. If the index is past the end, or it points at a row being moved,
        // the result is null and the rows go to the end.
        var positionItem = index < Items.Count && (isCopy || !dragItems.Contains(Items[index])) ? Items[index] : null;
        if (isCopy)
        {
            // A copy makes new items with the same names, so the originals stay where they are.
            dragItems = dragItems.ToArray(x => new ColumnsEditorItem() { ColumnName = x.ColumnName });
        }
        else
        {
            foreach (var item in dragItems)
                Items.Remove(item);
        }

        if (positionItem is not null)
        {
            // Example: rows [A,B,C,D], moving B and C to index 3: the target is D; removal leaves
            // [A,D]; D is now at 1, so the result is [A,B,C,D].
            var toIndex = Items.IndexOf(positionItem);
            Items.InsertRange(toIndex, dragItems);
        }
        else
        {
            Items.AddRange(dragItems);
        }

        // Refresh must run before reselecting, so that Data.Rows matches the new order of Items.
        Refresh(false, true);

        SelectedRows = dragItems.Select(x => Items.IndexOf(x)).Select(x => Data.Rows[x]).ToArray();

    }
    
    protected override IDynamicGridUIComponent<ColumnsEditorItem> CreateUIComponent()
    {
        return new DynamicGridGridUIComponent<ColumnsEditorItem>() { Parent = this, ShowHeader = false };
    }

    public override DynamicGridColumns GenerateColumns()
    {
        var result = new DynamicGridColumns<ColumnsEditorItem>();
        result.Add(x => x.ColumnName);
        return result;
    }
    
    protected override void DoAdd(bool openEditorOnDirectEdit = false)
    {
        // The last argument differs from the call in DoEdit (true here, false there); a row is
        // created only when the selector returns true.
        if (DynamicGridColumnNameSelectorGrid.SelectColumnName(Type, ColumnNames, out var column, true))
        {
            CreateItems(() =>
            {
                return [new ColumnsEditorItem()
                {
                    ColumnName = column
                }];
            });
        }
    }

    protected override void DoEdit()
    {
        if (DynamicGridColumnNameSelectorGrid.SelectColumnName(Type, ColumnNames, out var column, false))
        {
            // Every selected row gets the same chosen name.
            var items = LoadItems(SelectedRows);
            foreach (var item in items)
            {
                item.ColumnName = column;
            }
            SaveItems(items);
            UpdateRows(SelectedRows, items, true);
        }
    }
    
}
