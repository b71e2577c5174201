/*
 * Edits the kit lines of a single cost sheet, held in the CostSheet property that the owning panel
 * sets. Reload restricts rows to that sheet's ID, and new, imported and regenerated lines are
 * stamped with it, while export and import file names use its Code. Update Sections deletes every
 * loaded line and rebuilds the set from all CostSheetSection records in Sequence order, carrying
 * the existing kit IDs over section by section. Show Items lists the KitProduct records of the
 * selected line's kit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syncfusion.Data.Extensions;
using System.Threading;
using System.Windows;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;
using Columns = ObmeLor.Core.Columns;
using Filters = ObmeLor.Core.Filters<Selnoto.Classes.CostSheetKit>;

namespace PrivaTor;

internal class CostSheetKitGrid : DynamicDataGrid<CostSheetKit>
{

    protected override void Init()
    {
        base.Init();
        AddEditButton("Update Sections", Lucide.layers, UpdateSections);
        AddButton("Show Items", Lucide.refresh_cw, ShowItems);
        HiddenColumns.Add(x => x.LastUpdate);
        HiddenColumns.Add(x => x.CostSheet.ID);
        HiddenColumns.Add(x => x.Kit.ID);
        HiddenColumns.Add(x => x.Section.ID);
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

    /// <summary>
    /// Null when the panel has zero or several sheets selected; ID-stamping code then falls back to
    /// Guid.Empty, while Reload filters on CoreUtils.FullGuid.
    /// </summary>
    public ICostSheet? CostSheet { get; set; }

    private bool ShowItems(System.Windows.Controls.Button arg1, CoreRow[] rows)
    {
        if (rows == null || rows.Length != 1)
        {
            MessageBox.Show("Please select a single row!");
            return false;
        }

        // Only the single selected row's Kit ID is used to filter the KitProduct dialog.
        var id = rows.First().Get<CostSheetKit, Guid>(x => x.Kit.ID);

        var dlg = new MultiSelectDialog<KitProduct>(Filter<KitProduct>.Where(x => x.Kit.ID).IsEqualTo(id), Columns.None<KitProduct>(), true);

        dlg.ShowDialog();
        return false;
    }

    private bool UpdateSections(System.Windows.Controls.Button arg1, CoreRow[] arg2)
    {
        if (CostSheet == null)
        {
            MessageBox.Show("Please select a single cost sheet!");
            return false;
        }

        using (new WaitCursor())
        {
            // Maps each section ID to the kit IDs of its current lines in Data.Rows order; that
            // order decides which rebuilt line receives which kit.
            var sections = new Dictionary<Guid, List<Guid>>();

            foreach (var row in Data.Rows)
            {
                var section = row.Get<CostSheetKit, Guid>(x => x.Section.ID);
                if (!sections.ContainsKey(section))
                {
                    sections[section] = new List<Guid>();
                }

                sections[section].Add(row.Get<CostSheetKit, Guid>(x => x.Kit.ID));

                // Delete all the old items
                var item = new CostSheetKit() { ID = row.Get<CostSheetKit, Guid>(x => x.ID) };
                // Each old line is deleted as it is grouped, one client call per row, before any
                // replacement line is built.
                new Client<CostSheetKit>().Delete(item, "");
            }

            // No filter is passed, so every section is queried and gets lines, even sections this
            // sheet had no lines in.
            var data = new Client<CostSheetSection>().Query(null, null, new SortOrder<CostSheetSection>(x => x.Sequence));

            var new_items = new List<CostSheetKit>();

            foreach (var row in data.Rows)
            {
                var section = row.Get<CostSheetSection, Guid>(x => x.ID);
                var qty = row.Get<CostSheetSection, int>(x => x.Quantity);
                // The line count is the larger of Quantity and the existing kit count: Quantity 3
                // with 5 kits gives 5 lines, Quantity 3 with 1 kit gives 3 lines.
                if (sections.ContainsKey(section) && qty < sections[section].Count)
                {
                    qty = sections[section].Count;
                }
                for (int i = 0; i < qty; i++)
                {
                    var cost_sheet_kit = new CostSheetKit();
                    // The new lines are linked to the current cost sheet.
                    cost_sheet_kit.CostSheet.ID = CostSheet?.ID ?? Guid.Empty;
                    cost_sheet_kit.Section.ID = section;
                    // Every line in a section takes that section's Sequence.
                    cost_sheet_kit.Sequence = row.Get<CostSheetSection, long>(x => x.Sequence);
                    
                    // Lines beyond the carried-over kits keep the default Kit ID of a new
                    // CostSheetKit, e.g. the last two of the 3-line, 1-kit case above.
                    if (sections.ContainsKey(section) && i < sections[section].Count)
                    {
                        cost_sheet_kit.Kit.ID = sections[section][i];
                    }

                    new_items.Add(cost_sheet_kit);
                }
            }
            
            // Save the new items
            new Client<CostSheetKit>().Save(new_items);

        }

        return true;
    }

    protected override void Reload(Filters criteria, Columns<CostSheetKit> columns, ref SortOrder<CostSheetKit> sort, CancellationToken token, Action<CoreTable, Exception> action)
    {
        // With no sheet selected the filter uses CoreUtils.FullGuid rather than Guid.Empty.
        criteria.Add(FilterBuilder.IsEqualTo(Filter<CostSheetKit>.Where(x => x.CostSheet.ID), CostSheet?.ID ?? CoreUtils.FullGuid));
        base.Reload(criteria, columns, ref sort, token, action);
    }

    public override CostSheetKit CreateItem()
    {
        var result = base.CreateItem();
        result.CostSheet.ID = CostSheet?.ID ?? Guid.Empty;
        return result;
    }

    protected override BaseEditor? GetEditor(object item, DynamicGridColumn column)
    {
        // The CostSheet.ID column gets a NullEditor; the link is set from the CostSheet property
        // in CreateItem and import instead.
        if(column.ColumnName.Equals("CostSheet.ID"))
            return new NullEditor();
        return base.GetEditor(item, column);
    }
    
    protected override void CustomiseExportColumns(List<string> columnnames)
    {
        base.CustomiseExportColumns(columnnames);
        // The CostSheet.Code column is taken out of the exported column list when present.
        var guidName = CoreUtils.GetFullPropertyName<CostSheetKit, string>(x => x.CostSheet.Code);
        if(columnnames.Contains(guidName))
            columnnames.Remove(guidName);
    }
    
    protected override string CustomiseExportFileName(string filename)
    {
        if (CostSheet == null)
            return base.CustomiseExportFileName(filename);
        
        // With a sheet selected, the exported file name is that sheet's Code.
        return CostSheet.Code;
    }
    
    protected override string CustomiseImportFileName(string filename)
    {
        if (CostSheet == null)
            return base.CustomiseExportFileName(filename);
        
        // With a sheet selected, the import file name is also the sheet's Code, matching the
        // export name.
        return CostSheet.Code;
    }
    
    protected override bool CustomiseImportItem(CostSheetKit item)
    {
        // Imports are refused without a sheet; each item the base accepts is then reassigned to
        // the current sheet, replacing any imported link.
        if(CostSheet == null)
            return false;
        
        var result = base.CustomiseImportItem(item);
        if (result)
        {
            item.CostSheet.ID = CostSheet.ID;
        }
        return result;
    }
}
