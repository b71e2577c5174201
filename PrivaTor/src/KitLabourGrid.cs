/*
 * Lists, edits, imports and exports the labour lines of one kit, which is held in the Kit property
 * set by the owning panel. Reload limits rows to that kit, and new or imported lines get its ID
 * stamped in. Creation and import are refused when no kit is set. Kit columns are removed or
 * hidden, and the Kit.ID cell gets a NullEditor, so a line cannot be moved to another kit from
 * here. Export and import file names take the kit's code.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.DynamicGrid;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using System.Linq.Expressions;

using Selnoto.Classes;

namespace PrivaTor
{
    public class KitLabourGrid : DynamicDataGrid<KitLabour>
    {

        public KitLabourGrid()
        {
            HiddenColumns.Add(x => x.Kit.ID);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.RecordCount = true;
            options.AddRows = true;
            options.DeleteRows = true;
            options.EditRows = true;
            options.FilterRows = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
            options.ImportData = true;
        }

        public IKit? Kit { get; set; }

        public override DynamicGridColumns GenerateColumns()
        {
            DynamicGridColumns result = base.GenerateColumns();
            // Drops every generated column whose name begins with "Kit.", such as Kit.Code, since
            // every row shown belongs to the same kit.
            result.RemoveAll(x => x.ColumnName.StartsWith("Kit."));
            
            return result;
        }

        protected override void Reload(Filters<KitLabour> criteria, Columns<KitLabour> columns, ref SortOrder<KitLabour> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // When no kit is set, Filter.None is added instead of an ID match on the kit.
            criteria.Add(Kit is null ? Filter.None<KitLabour>() : 
                Filter<KitLabour>.Where(x => x.Kit.ID).IsEqualTo(Kit.ID));
            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override bool CanCreateItems()
        {
            return base.CanCreateItems() && Kit is not null;
        }

        public override KitLabour CreateItem()
        {
            var item = base.CreateItem();
            item.Kit.ID = (Kit is not null) ? Kit.ID : Guid.Empty;
            return item;
        }

        protected override BaseEditor? GetEditor(object item, DynamicGridColumn column)
        {
            if (column.ColumnName.Equals("Kit.ID"))
            {
                return new NullEditor();
            }
            return base.GetEditor(item, column);
        }
        
        protected override void CustomiseExportColumns(List<string> columnnames)
        {
            base.CustomiseExportColumns(columnnames);
            // The Kit.Code property path is built from the expression rather than typed as text,
            // so it stays in step with the property.
            var kitCode = CoreUtils.GetFullPropertyName<KitLabour, string>(x => x.Kit.Code);
            if (columnnames.Contains(kitCode))
            {
                columnnames.Remove(kitCode);
            }
        }
        
        protected override string CustomiseExportFileName(string filename)
        {
            if (Kit is null)
            {
                return base.CustomiseExportFileName(filename);
            }
            return Kit.Code;
        }

        protected override string CustomiseImportFileName(string filename)
        {
            if (Kit is null)
            {
                return base.CustomiseImportFileName(filename);
            }
            return Kit.Code;
        }

        protected override bool CustomiseImportItem(KitLabour item)
        {
            // Without a kit, every imported item is rejected. Otherwise the kit ID is set only on
            // items the base accepts, which overwrites any kit ID the file held.
            if (Kit is null)
            {
                return false;
            }
            var result = base.CustomiseImportItem(item);
            if (result)
            {
                item.Kit.ID = Kit.ID;
            }
            return result;
        }
    }
}
