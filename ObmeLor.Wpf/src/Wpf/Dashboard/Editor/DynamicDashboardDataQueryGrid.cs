/*
 * Lists the query edit items inside the data editor, with adding, editing and deleting rows
 * enabled. Type is hidden and shown instead by name in an extra Table column. Validation rejects
 * duplicate names. The filter, columns and sort order editors are pointed at the item's entity
 * type when the form opens, in CustomiseEditor. The filter and columns editors are also retyped
 * when Type changes in an open form, in EditorValueChanged.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace ObmeLor.Wpf.Dashboard.Editor
{
    class DynamicDashboardDataQueryGrid: DynamicItemsListGrid<DynamicDashboardDataQueryEditItem>
    {
        protected override void Init()
        {
            base.Init();
            ActionColumns.Add(new DynamicTextColumn(GetText) { HeaderText = "Table" });
            HiddenColumns.Add(x => x.Type);
        }

        /// <summary>
        /// Reads Type from the row and shows its name. Gives an empty string when the row or the
        /// type is missing.
        /// </summary>
        private object? GetText(CoreRow row)
        {
            return row?.Get<DynamicDashboardDataQueryEditItem, Type?>(x => x.Type, true)?.Name ?? "";
        }

        /// <summary>
        /// Each validated item is compared by reference against every other grid item. So two rows
        /// both named X each add an error, and an item not yet in Items clashes with any row of the
        /// same name.
        /// </summary>
        protected override void DoValidate(DynamicDashboardDataQueryEditItem[] items, List<string> errors)
        {
            base.DoValidate(items, errors);
            foreach(var item in items)
            {
                if (Items.Any(x => x != item && x.Name == item.Name))
                {
                    errors.Add("Duplicate key '" + item.Name + "'");
                }
            }
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.AddRows = true;
            options.EditRows = true;
            options.DeleteRows = true;
        }
        /// <summary>
        /// Column descriptors are built once, so that names can be compared with IsEqualTo and
        /// properties looked up on the editor form.
        /// </summary>
        readonly Column<DynamicDashboardDataQueryEditItem> FilterColumn = new Column<DynamicDashboardDataQueryEditItem>(x => x.Filter);
        readonly Column<DynamicDashboardDataQueryEditItem> ColumnsColumn = new Column<DynamicDashboardDataQueryEditItem>(x => x.Columns);
        readonly Column<DynamicDashboardDataQueryEditItem> SortOrderColumn = new Column<DynamicDashboardDataQueryEditItem>(x => x.SortOrder);
        readonly Column<DynamicDashboardDataQueryEditItem> TypeColumn = new Column<DynamicDashboardDataQueryEditItem>(x => x.Type);

        /// <summary>
        /// The first item's type is used for all three editors, so a multi-item edit configures
        /// them for that item only.
        /// </summary>
        protected override void CustomiseEditor(IDynamicEditorForm form, DynamicDashboardDataQueryEditItem[] items, DynamicGridColumn? column, BaseEditor? editor)
        {
            base.CustomiseEditor(form, items, column, editor);
            var item = items.First();
            if (FilterColumn.IsEqualTo(column.ColumnName))
            {
                if (editor is FilterEditor filterEditor)
                {
                    filterEditor.Type = item.Type;
                }
            }
            else if (ColumnsColumn.IsEqualTo(column.ColumnName))
            {
                if (editor is ColumnsEditor columnsEditor)
                {
                    columnsEditor.Type = item.Type;
                }
            }
            else if (SortOrderColumn.IsEqualTo(column.ColumnName))
            {
                if (editor is SortOrderEditor sortOrderEditor)
                {
                    sortOrderEditor.Type = item.Type;
                }
            }
        }

        /// <summary>
        /// When the form's Type value changes to a Type, the filter and columns editors already
        /// open in the form are given the new type at once, without waiting for the form to be
        /// rebuilt.
        /// </summary>
        protected override Dictionary<string, object?> EditorValueChanged(IDynamicEditorForm editor, DynamicDashboardDataQueryEditItem[] items, string name, object? value)
        {
            var result =  base.EditorValueChanged(editor, items, name, value);
            if (TypeColumn.IsEqualTo(name))
            {
                if (value is Type type)
                {

                    if (editor.TryFindEditor<FilterEditorControl>(FilterColumn.Property, out var filter))
                    {
                        filter.FilterType = type;
                    }
                    if (editor.TryFindEditor<ColumnsEditorControl>(ColumnsColumn.Property, out var colsEditor))
                    {
                        colsEditor.ColumnsType = type;
                    }
                }
            }
            return result;
        }
    }
}
