/*
 * Registers setup-menu entries for accounts records on a panel host. Each method passes a caption,
 * a Lucide icon and a callback to CreateSetupActionIfCanView. The callback opens a modal editor
 * when the entry is chosen. Most entries open a MasterList for one record type, Post Codes opens a
 * PostCodeWindow, and the two spreadsheet methods open SpreadsheetTemplateGrid views. The methods
 * share no state, so a panel picks which groups it offers by which methods it calls.
 */
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public static class AccountsSetupActions
    {
        /// <summary>
        /// The type argument passed to the host is Invoice, while the list opened is for
        /// InvoiceStatus, so the entry depends on the Invoice type rather than on the status type
        /// it edits.
        /// </summary>
        public static void InvoiceStatuses(IPanelHost host)
        {
            host.CreateSetupActionIfCanView<Invoice>("Invoice Statuses", PRS.Shared.Lucide.milestone,action =>
            {
                MasterList list = new MasterList(typeof(InvoiceStatus));
                // ShowDialog blocks the callback until the list window is closed.
                list.ShowDialog();
            });
        }
        
        /// <summary>
        /// Registers nine entries in the order below. In each, the type argument matches the record
        /// type the callback opens, with Locality paired with the post code window.
        /// </summary>
        public static void Standard(IPanelHost host)
        {
            host.CreateSetupActionIfCanView<ContactType>("Contact Types", PRS.Shared.Lucide.receipt, action =>
            {
                MasterList list = new MasterList(typeof(ContactType));
                list.ShowDialog();
            });
            
            host.CreateSetupActionIfCanView<TaxCode>("Tax Codes", PRS.Shared.Lucide.credit_card, action =>
            {
                MasterList list = new MasterList(typeof(TaxCode));
                list.ShowDialog();
            });

            host.CreateSetupActionIfCanView<ReceiptType>("Receipt Types", PRS.Shared.Lucide.calendar_clock, action =>
            {
                MasterList list = new MasterList(typeof(ReceiptType));
                list.ShowDialog();
            });

            host.CreateSetupActionIfCanView<PaymentType>("Payment Types", PRS.Shared.Lucide.building_2, action =>
            {
                MasterList list = new MasterList(typeof(PaymentType));
                list.ShowDialog();
            });

            host.CreateSetupActionIfCanView<PaymentTerms>("Payment Terms", PRS.Shared.Lucide.code_2, action =>
            {
                MasterList list = new MasterList(typeof(PaymentTerms));
                list.ShowDialog();
            });

            host.CreateSetupActionIfCanView<CostCentre>("Cost Centres", PRS.Shared.Lucide.map_pin, action =>
            {
                MasterList list = new MasterList(typeof(CostCentre));
                list.ShowDialog();
            });

            host.CreateSetupActionIfCanView<GLCode>("GL Codes", PRS.Shared.Lucide.coins, action =>
            {
                MasterList list = new MasterList(typeof(GLCode));
                list.ShowDialog();
            });
            
            host.CreateSetupActionIfCanView<ObmeLor.Core.Locality>("Post Codes", PRS.Shared.Lucide.badge_check, action =>
            {
                // Post codes are edited through their own window rather than a MasterList, under
                // the Locality type.
                PostCodeWindow window = new PostCodeWindow();
                window.ShowDialog();
            });
            
            host.CreateSetupActionIfCanView<ForeignCurrency>("Foreign Currencies", PRS.Shared.Lucide.file_spreadsheet, action =>
            {
                MasterList list = new MasterList(typeof(ForeignCurrency));
                list.ShowDialog();
            });
        }

        public static void PurchaseOrderCategories(IPanelHost host)
        {
            host.CreateSetupActionIfCanView<PurchaseOrderCategory>("Purchase Order Categories", PRS.Shared.Lucide.key_round, action =>
            {
                MasterList list = new MasterList(typeof(PurchaseOrderCategory));
                list.ShowDialog();
            });
        }
        
        /// <summary>
        /// Registration depends on CustomerSpreadsheet, while the template grid is opened for the
        /// Customer type.
        /// </summary>
        public static void CustomerSpreadsheetTemplates(IPanelHost host)
        {
            host.CreateSetupActionIfCanView<CustomerSpreadsheet>("Customer Spreadsheet Templates", PRS.Shared.Lucide.file_cog, action =>
            {
                Components.Spreadsheet.SpreadsheetTemplateGrid.ViewSpreadsheetTemplates<Customer>();
            });
        }

        public static void SupplierSpreadsheetTemplates(IPanelHost host)
        {
            host.CreateSetupActionIfCanView<SupplierSpreadsheet>("Supplier Spreadsheet Templates", PRS.Shared.Lucide.shopping_cart, action =>
            {
                Components.Spreadsheet.SpreadsheetTemplateGrid.ViewSpreadsheetTemplates<Supplier>();
            });
        }
    }
}
