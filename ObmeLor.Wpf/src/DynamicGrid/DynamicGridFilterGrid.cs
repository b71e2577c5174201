/*
 * Editable list grid of filter definitions for one filter type, with adding, editing, deleting and
 * multi-select turned on. Assigning Filters renumbers each definition's Sequence, and the editor
 * hook passes the filter type to the Filter column's editor.
 */
using System;
using ObmeLor.Core;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace ObmeLor.DynamicGrid;

public class DynamicGridFilterGrid : DynamicItemsListGrid<CoreFilterDefinition>
{
    private CoreFilterDefinitions _filters;
    private Type FilterType;

    public CoreFilterDefinitions Filters
    {
        get => _filters;
        [MemberNotNull(nameof(_filters))]
        set
        {
            _filters = value;
            Items = value;
            // Non-private filters take sequences from 0 upward in list order, and private ones
            // follow them; e.g. [A public, B private, C public] gives A=0, C=1, B=2.
            var aCount = _filters.Count(x => x.Private == false);
            int pCount = 0;
            int cCount = 0;
            foreach (var item in _filters)
            {
                if (item.Private)
                {
                    item.Sequence = aCount + pCount++;
                }
                else
                {
                    item.Sequence = cCount++;
                }
            }
        }
    }

    public DynamicGridFilterGrid(Type filterType)
    {
        Filters = new CoreFilterDefinitions();
        FilterType = filterType;
        OnCustomiseEditor += DynamicGridFilterGrid_OnCustomiseEditor;
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);

        options.RecordCount = true;
        options.AddRows = true;
        options.EditRows = true;
        options.DeleteRows = true;
        options.MultiSelect = true;
    }

    public override void SaveItem(CoreFilterDefinition item)
    {
        base.SaveItem(item);
    }

    private void DynamicGridFilterGrid_OnCustomiseEditor(IDynamicEditorForm sender, CoreFilterDefinition[] items,
        DynamicGridColumn column, BaseEditor editor)
    {
        // Only the FilterEditor in the Filter column is told which type its expressions target.
        if (column.ColumnName == "Filter")
            if (editor is FilterEditor fe)
                fe.Type = FilterType;
    }
}
