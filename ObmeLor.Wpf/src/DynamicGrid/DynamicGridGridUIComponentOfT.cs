/*
 * Adds a layer, typed to T, over a grid component, routing editing through a parent bound to T.
 * Editor columns are created for T and given a getter for the entity being edited, and their
 * change events and direct data updates are forwarded to the parent with that entity and its row.
 * Combo-box columns with no items source get lookup values on first edit, cached per column name.
 * When a drop-down selection changes, the matching lookup row's values are copied into the grid
 * columns that share the edited column's prefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ObmeLor.Core;
using Syncfusion.UI.Xaml.Grid;

namespace ObmeLor.DynamicGrid
{
    public class DynamicGridGridUIComponent<T> : DynamicGridGridUIComponent, IDynamicGridUIComponent<T> where T: BaseObject, new()
    {

        public new IDynamicGridUIComponentParent<T> Parent
        {
            // The getter casts the parent the base stores, so a non-null parent that lacks the
            // typed interface throws here.
            get => (IDynamicGridUIComponentParent<T>) base.Parent;
            set => base.Parent = value;
        }

        /// <summary>
        /// Lookup tables keyed by column name, filled lazily in BeginEdit and not cleared here, so
        /// each column's values are fetched once per component.
        /// </summary>
        private Dictionary<string, CoreTable> Lookups = new();

        public DynamicGridGridUIComponent()
        {
            DataGrid.CurrentCellDropDownSelectionChanged += DataGrid_CurrentCellDropDownSelectionChanged;
        }

        protected override bool CreateEditorColumn(DynamicGridColumn column, [NotNullWhen(true)] out IDynamicGridEditorColumn? newColumn)
        {
            if (this.CreateEditorColumn<T>(column, out newColumn))
            {
                if (newColumn is IDynamicGridEditorColumn<T> typedColumn)
                {
                    // The getter reads _editingObject at call time, so a column sees the row being
                    // edited when it asks, not the one current at creation.
                    typedColumn.GetEntity = () => _editingObject?.Object as T;
                    typedColumn.EntityChanged += DoEntityChanged;
                }
                return true;
            }
            return false;
        }

        protected override void ConfigureColumn(DynamicGridColumn column, IDynamicGridEditorColumn newColumn)
        {
            base.ConfigureColumn(column, newColumn);
            // Extra columns an editor reports are registered on the parent as hidden columns.
            foreach (var hiddenColumn in newColumn.ExtraColumns)
                Parent.AddHiddenColumn(hiddenColumn);
        }

        protected override object? GetEditingObject(CoreRow row) => Parent.LoadItem(row);

        protected override void DoEntityChanged(IDynamicColumnBase column, DynamicColumnEntityChangedEventArgs args)
        {
            base.DoEntityChanged(column, args);
            // Nothing is forwarded when no object is being edited or the object is not a T.
            if (_editingObject?.Object is not T entity)
                return;
            Parent.EntityChanged(entity, _editingObject.Row, args.ColumnName, args.Changes);
        }


        protected override void UpdateData(string column, Dictionary<CoreColumn, object?> updates)
        {
            if (_editingObject?.Object is not T entity)
                return;
            var row = _editingObject.Row;
            Parent.UpdateData(entity, row, column, updates);
        }

        private void DataGrid_CurrentCellDropDownSelectionChanged(object? sender, CurrentCellDropDownSelectionChangedEventArgs e)
        {
            var row = GetRowFromIndex(e.RowColumnIndex.RowIndex);
            if (row is null)
                return;
            // Makes sure the editing object belongs to this row before it is read below.
            EnsureEditingObject(row);

            if (_editingObject is not null)
            {
                var item = e.SelectedItem;

                if (item is Tuple<object, string> lookupItem)
                {
                    var colname = DataGrid.Columns[e.RowColumnIndex.ColumnIndex].MappingName;
                    // The position of the mapping name in DataGridItems is used to index
                    // Parent.Data.Columns, so both column lists must share the same order.
                    var index = DataGridItems!.Columns.IndexOf(colname);
                    var corecol = Parent.Data.Columns[index].ColumnName;

                    var updates = new Dictionary<CoreColumn, object?>();
                    // For example, "Customer.Code" gives parentName "Customer" and field "Code". A
                    // plain "Code" gives an empty parentName.
                    var subSourceLength = corecol.LastIndexOf('.');
                    string parentName;
                    string field;
                    if(subSourceLength == -1)
                    {
                        parentName = "";
                        field = corecol;
                    }
                    else
                    {
                        parentName = corecol.Substring(0, subSourceLength);
                        field = corecol.Substring(subSourceLength + 1, corecol.Length - (subSourceLength + 1));
                    }
                    if (ColumnList.OfType<DynamicGridColumn>().FirstOrDefault(x => x.ColumnName.Equals(corecol))?.Editor is ILookupEditor lookup)
                    {
                        var lookupdata = lookup.Values(corecol);
                        // Picks the lookup row whose field equals the selected key. If there is
                        // none, a blank new row supplies the values.
                        var rowToCheck = lookupdata.Rows.FirstOrDefault(r => Equals(r[field], lookupItem.Item1)) ?? lookupdata.NewRow();
                        foreach (var lookupColumn in lookupdata.Columns)
                        {
                            // Each lookup column is mapped back under the same prefix, so "Name"
                            // becomes "Customer.Name". Names missing from Parent.Data are skipped.
                            string columnname = string.IsNullOrWhiteSpace(parentName) ? lookupColumn.ColumnName : string.Join(".", parentName, lookupColumn.ColumnName);
                            var coreCol = Parent.Data.Columns.FirstOrDefault(x => string.Equals(x.ColumnName, columnname));
                            if (coreCol != null)
                                updates[coreCol] = rowToCheck[lookupColumn.ColumnName];
                        }
                        UpdateData(corecol, updates);
                        bChanged = true;
                    }
                }
            }
        }

        protected override void BeginEdit(CoreRow row, CurrentCellBeginEditEventArgs e)
        {
            base.BeginEdit(row, e);

            if (DataGridItems is not { } source)
                return;

            // Only combo columns that have no items source yet are filled, so each column's source
            // is built on its first edit.
            if (DataGrid.Columns[e.RowColumnIndex.ColumnIndex] is GridComboBoxColumn combo && combo.ItemsSource == null)
            {
                var colname = combo.MappingName;
                var index = source.Columns.IndexOf(colname);
                var property = Parent.Data.Columns[index].ColumnName;

                if (ColumnList.OfType<DynamicGridColumn>().FirstOrDefault(x => x.ColumnName.Equals(property))?.Editor is ILookupEditor lookup)
                {
                    if (!Lookups.ContainsKey(property))
                        Lookups[property] = lookup.Values(property);
                    // Items are keyed by the lookup table's first column and show its "Display"
                    // column. The combo then binds to each pair's Key and Value.
                    combo.ItemsSource = Lookups[property].ToDictionary(Lookups[property].Columns[0].ColumnName, "Display", "");
                    
                    combo.SelectedValuePath = "Key";
                    combo.DisplayMemberPath = "Value";
                }
            }
        }
    }
}
