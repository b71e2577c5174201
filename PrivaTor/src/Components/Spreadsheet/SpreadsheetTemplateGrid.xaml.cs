/*
 * Lists spreadsheet templates tagged for one entity type, which is set through AppliesTo. Reload
 * filters on that tag and CreateItem stamps it onto new rows. Editing opens a modal
 * SpreadsheetWindow whose OnSave event reaches SaveSpreadsheet, which saves existing templates
 * directly and sends new or save-as copies through EditItems.
 */
using System;
using System.Linq;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.DynamicGrid.Spreadsheet;
using ObmeLor.Wpf;
using PRS.Shared;

namespace PrivaTor.Components.Spreadsheet;

public class SpreadsheetTemplateGrid : DynamicDataGrid<SpreadsheetTemplate>
{
    public Type AppliesTo { get; set; }

    protected override void Init()
    {
        base.Init();

        ActionColumns.Add(new DynamicImageColumn(EditImage, EditSpreadsheet) { Position = DynamicActionColumnPosition.Start });
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);

        // Clearing after the base call leaves only the four options set below switched on.
        options.Clear();
        options.AddRows = true;
        options.EditRows = true;
        options.DeleteRows = true;
        options.RecordCount = true;
    }

    protected override void Reload(Filters<SpreadsheetTemplate> criteria, Columns<SpreadsheetTemplate> columns, ref SortOrder<SpreadsheetTemplate> sort, CancellationToken token, Action<CoreTable, Exception> action)
    {
        // The tag is the entity name's text after its last dot, so a name ending ".Job" gives
        // "Job"; a name without a dot is used whole.
        criteria.Add(Filter<SpreadsheetTemplate>.Where(c => c.AppliesTo).IsEqualTo(CoreUtils.EntityName(AppliesTo).Split(".").Last()));
        base.Reload(criteria, columns, ref sort, token, action);
    }

    public override SpreadsheetTemplate CreateItem()
    {
        var result = base.CreateItem();
        result.AppliesTo = CoreUtils.EntityName(AppliesTo).Split(".").Last();
        return result;
    }

    private System.Windows.Media.ImageSource EditImage(CoreRow arg) => Lucide.pencil;

    private bool EditSpreadsheet(CoreRow row)
    {
        var spreadsheetWindow = new SpreadsheetWindow(LoadItem(row));
        // Subscribed before ShowDialog, which blocks until the window closes, so every save made
        // in the window is handled.
        spreadsheetWindow.OnSave += SaveSpreadsheet;
        spreadsheetWindow.ShowDialog();
        Refresh(false, true);
        return false;
    }

    protected override void DoDoubleClick(object sender, DynamicGridCellClickEventArgs args)
    {
        // Only the first selected row is opened; with no selection the base handling runs.
        if (SelectedRows.Any())
        {
            EditSpreadsheet(SelectedRows.First());
            return;
        }
        
        base.DoDoubleClick(sender, args);
    }

    private void SaveSpreadsheet(object sender, SpreadsheetSaveArgs args)
    {
        if (args.Spreadsheet is not SpreadsheetTemplate template)
            return;

        // A save-as or a never-saved template becomes a new record: its ID is reset to empty and
        // it goes through EditItems instead of being saved here.
        if (args.SaveAs || Equals(template.ID, Guid.Empty))
        {
            template.ID = Guid.Empty;
            template.CommitChanges();
            template.Data = args.Data;
            EditItems([template]);
        }
        else
        {
            template.Data = args.Data;
            new Client<SpreadsheetTemplate>().Save(args.Spreadsheet as SpreadsheetTemplate, "Saved by PRS Spreadsheet");
        }
    }

    public static void ViewSpreadsheetTemplates<TEntity>() where TEntity : Entity
    {
        var grid = new SpreadsheetTemplateGrid
        {
            AppliesTo = typeof(TEntity)
        };
        grid.Refresh(true, true);
        var window = new DynamicContentDialog(grid, false);
        window.Title = CoreUtils.EntityName(typeof(TEntity)).Split(".").Last() + " Spreadsheet Templates";
        window.ShowDialog();
    }
}
