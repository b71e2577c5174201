/*
 * Registers the quote-related entries in a panel host's setup menu. Separators split them into
 * groups: statuses and design sections, kit and cost-sheet lists, diagram symbols and dimension
 * types, and spreadsheet templates. Each entry is added only when its permission check passes, and
 * most open a modal MasterList editor for one type. The two symbol entries refresh the symbol
 * cache after their dialog closes so that edits take effect.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using PRS.Shared;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using static ObmeLor.Core.FilterBuilder;
using Selnoto.Classes;
using PrivaTor.Components.Spreadsheet;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public static class QuoteSetupActions
    {
        /// <summary>
        /// The order of these calls sets the menu order, and each CreateSetupSeparator starts a new
        /// group.
        /// </summary>
        public static void Standard(IPanelHost host)
        {
            // Gated on the CanModifyQuoteStatuses check, while the later entries test view rights.
            host.CreateSetupActionIf<CanModifyQuoteStatuses>("Status Codes", Lucide.award, action =>
            {
                var list = new MasterList(typeof(QuoteStatus), null, null, false);
                // ShowDialog blocks until the editor closes.
                list.ShowDialog();
            });

            host.CreateSetupActionIfCanView<QuoteDesignSection>("Design Sections", Lucide.pencil_ruler, action =>
            {
                var list = new MasterList(typeof(QuoteDesignSection), null, null, false);
                list.ShowDialog();
            });

            host.CreateSetupSeparator();

            host.CreateSetupActionIfCanView<KitCondition>("Kit Conditions", Lucide.flask_conical, action =>
            {
                var list = new MasterList(typeof(KitCondition), null, null, false);
                list.ShowDialog();
            });
            host.CreateSetupActionIfCanView<KitFormula>("Kit Formulae", Lucide.receipt, action =>
            {
                var list = new MasterList(typeof(KitFormula), null, null, false);
                list.ShowDialog();
            });

            host.CreateSetupActionIfCanView<CostSheetType>("Cost Sheet Types", Lucide.calculator, action =>
            {
                var list = new MasterList(typeof(CostSheetType), null, null, false);
                list.ShowDialog();
            });
            host.CreateSetupActionIfCanView<CostSheetBrand>("Cost Sheet Brands", Lucide.layers, action =>
            {
                var list = new MasterList(typeof(CostSheetBrand), null, null, false);
                list.ShowDialog();
            });
            host.CreateSetupActionIfCanView<CostSheetSection>("Cost Sheet Sections", Lucide.tag, action =>
            {
                var list = new MasterList(typeof(CostSheetSection), null, null, false);
                list.ShowDialog();
            });

            host.CreateSetupSeparator();

            host.CreateSetupActionIfCanView<QuoteDiagramSymbol>("Symbols", Lucide.pencil, action =>
            {
                // Groups the list by the symbol's Group property.
                var list = new MasterList(typeof(QuoteDiagramSymbol), groupby: nameof(QuoteDiagramSymbol.Group));
                list.ShowDialog();
                // Runs after the modal dialog closes, so the cache picks up symbols that were
                // added, changed or removed.
                QuoteDiagramSymbolCache.Refresh();
            });
            // Gated on QuoteDiagramSymbol view rights while it edits QuoteDiagramSymbolSection
            // records; like the symbols entry, it refreshes the symbol cache afterwards.
            host.CreateSetupActionIfCanView<QuoteDiagramSymbol>("Symbol Types", Lucide.paperclip, action =>
            {
                var list = new MasterList(typeof(QuoteDiagramSymbolSection));
                list.ShowDialog();
                QuoteDiagramSymbolCache.Refresh();
            });

            host.CreateSetupActionIfCanView<QuoteTakeOffUnit>("Dimension Types", Lucide.package, action =>
            {
                var list = new MasterList(typeof(QuoteTakeOffUnit), null, null, false);
                list.ShowDialog();
            });

            host.CreateSetupSeparator();

            // Opens the spreadsheet template grid for quotes instead of a MasterList.
            host.CreateSetupActionIfCanView<QuoteSpreadsheet>(
                "Quote Spreadsheets",
                Lucide.package,
                (action) => { SpreadsheetTemplateGrid.ViewSpreadsheetTemplates<Quote>(); });
        }
    }
}
