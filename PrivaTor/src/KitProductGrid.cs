/*
 * Grid of the products that belong to one kit, which is set through the Kit property. Each reload
 * filters on the kit's ID, new and imported rows are stamped with that ID, and export and import
 * file names take the kit's code. Kit columns are stripped from the grid and from exports, since
 * every loaded row shares the same kit. Recent tags for the Tags editor live in global settings
 * that are loaded once at construction and saved back whenever an editor reports a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using Selnoto.Classes;

using ObmeLor.Wpf;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;

using ObmeLor.Configuration;

namespace PrivaTor
{
    class KitProductGrid : DynamicDataGrid<KitProduct>
    {
        /// <summary>
        /// Loaded once here and reused for every tags editor, so a save from one editor updates the
        /// list that the next editor receives.
        /// </summary>
        private KitProductGridSettings KitProductSettings;
        public KitProductGrid() : base()
        {
            KitProductSettings = new GlobalConfiguration<KitProductGridSettings>().Load();
            HiddenColumns.Add(x => x.LastUpdate);
            HiddenColumns.Add(x => x.Kit.ID);
            HiddenColumns.Add(x => x.Product.ID);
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

        public IKit Kit { get; set; }

        public override DynamicGridColumns GenerateColumns()
        {
            var columns = base.GenerateColumns();
            columns.RemoveAll(x => x.ColumnName.StartsWith("Kit."));
            return columns;
        }

        protected override void OnCreateEditorControl(string column, BaseEditor editor, IDynamicEditorControl control)
        {
            base.OnCreateEditorControl(column, editor, control);
            switch(column)
            {
                case "Tags":
                    if(control is TagsEditorControl tagsEditor)
                    {
                        // Gives the editor its own list copy rather than the settings array
                        // itself.
                        tagsEditor.RecentTags = KitProductSettings.RecentTags.ToList();
                        tagsEditor.OnRecentTagsChanged += TagsEditor_OnRecentTagsChanged;
                    }
                    break;
            }
        }

        private void TagsEditor_OnRecentTagsChanged(IEnumerable<string> tags)
        {
            // Only the last 15 tags in the editor's order are kept, so with 20 recent tags the
            // first 5 are dropped before saving.
            KitProductSettings.RecentTags = tags.TakeLast(15).ToArray();
            new GlobalConfiguration<KitProductGridSettings>().Save(KitProductSettings);
        }

        protected override void Reload(Filters<KitProduct> criteria, Columns<KitProduct> columns, ref SortOrder<KitProduct> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // With no kit set, the filter compares against CoreUtils.FullGuid instead of a kit ID.
            criteria.Add(FilterBuilder.IsEqualTo(Filter<KitProduct>.Where(x => x.Kit.ID), Kit?.ID ?? CoreUtils.FullGuid));
            base.Reload(criteria, columns, ref sort, token, action);
        }

        /// <summary>
        /// Adding rows needs a kit, because new rows take their kit ID from it.
        /// </summary>
        protected override bool CanCreateItems() => base.CanCreateItems() && Kit != null;

        public override KitProduct CreateItem()
        {
            var item = base.CreateItem();
            item.Kit.ID = Kit?.ID ?? Guid.Empty;
            return item;
        }

        protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
        {
            if (column.ColumnName.Equals("Kit.ID"))
                return new NullEditor();
            return base.GetEditor(item, column);
        }

        protected override void CustomiseExportColumns(List<string> columnnames)
        {
            base.CustomiseExportColumns(columnnames);

            var kitCode = CoreUtils.GetFullPropertyName<KitProduct, string>(x => x.Kit.Code);
            if (columnnames.Contains(kitCode))
                columnnames.Remove(kitCode);
        }

        protected override string CustomiseExportFileName(string filename)
        {
            return Kit == null ? base.CustomiseExportFileName(filename) : Kit.Code;
        }

        protected override string CustomiseImportFileName(string filename)
        {
            return Kit == null ? base.CustomiseImportFileName(filename) : Kit.Code;
        }

        /// <summary>
        /// With no kit, every imported row is refused; otherwise each row the base accepts gets the
        /// current kit's ID, overwriting any kit ID the row carried.
        /// </summary>
        protected override bool CustomiseImportItem(KitProduct item)
        {
            if (Kit == null)
                return false;
            if (base.CustomiseImportItem(item))
            {
                item.Kit.ID = Kit.ID;
                return true;
            }
            return false;
        }
    }
}
