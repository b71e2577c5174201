/*
 * Registers product and stock setup entries on an IPanelHost. Standard adds six entries, each
 * opening a MasterList dialog for one entity type whose registration passes that same type to
 * CreateSetupActionIfCanView. Spreadsheet templates are registered separately by
 * ProductSpreadsheetTemplates, which opens SpreadsheetTemplateGrid for Product, so a host can
 * include or omit them independently of Standard.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;
using PrivaTor.Components.Spreadsheet;

namespace PrivaTor;

public static class ProductSetupActions
{
    public static void Standard(IPanelHost host)
    {
        //Always check security
        host.CreateSetupActionIfCanView<ProductDimensionUnit>("Product Dimensions", Lucide.calendar_cog,
            (action) =>
            {
                // Each lambda builds a new MasterList per click and shows it with ShowDialog;
                // nothing is kept between clicks.
                MasterList list = new MasterList(typeof(ProductDimensionUnit));
                list.ShowDialog();
            });
        
        host.CreateSetupActionIfCanView<ProductGroup>("Product Groups", Lucide.tags,
            (action) =>
            {
                MasterList list = new MasterList(typeof(ProductGroup));
                list.ShowDialog();
            });
        
        host.CreateSetupActionIfCanView<ProductStyle>("Product Styles", Lucide.ruler,
            (action) =>
            {
                MasterList list = new MasterList(typeof(ProductStyle));
                list.ShowDialog();
            });
 
        host.CreateSetupActionIfCanView<TreatmentType>("Treatment Types", Lucide.group,
            (action) =>
            {
                MasterList list = new MasterList(typeof(TreatmentType));
                list.ShowDialog();
            });

        host.CreateSetupActionIfCanView<StockArea>("Stock Areas", Lucide.paint_bucket, 
            (action) =>
            {
                MasterList list = new MasterList(typeof(StockArea));
                list.ShowDialog();
            });
        
        host.CreateSetupActionIfCanView<StockWarehouse>("Stock Warehouses", Lucide.flask_conical,
            (action) =>
            {
                MasterList list = new MasterList(typeof(StockWarehouse));
                list.ShowDialog();
            });        
    }

    public static void ProductSpreadsheetTemplates(IPanelHost host)
    {
        // The action argument is unused; the template grid is chosen solely by the Product type
        // argument.
        host.CreateSetupActionIfCanView<ProductSpreadsheet>("Spreadsheet Templates", Lucide.lock_,
            (action) => { SpreadsheetTemplateGrid.ViewSpreadsheetTemplates<Product>(); });
    }
}
