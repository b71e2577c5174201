/*
 * Shows receipts in a filterable, multi-select grid that also serves as a panel. Init loads the
 * user's saved grid settings, applies their filters, and saves them again whenever the filter
 * selection changes. The toolbar buttons and DataModel build a receipt model filtered to the IDs
 * of the selected rows. Before an edited receipt with blank notes is saved, its notes are filled
 * in from the linked invoice numbers.
 */
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class CustomerReceipts : DynamicDataGrid<Receipt>, IPanel<Receipt>
    {
        public bool IsReady { get; set; }

        public event DataModelUpdateEvent? OnUpdateDataModel;
        
        private ReceiptGridSettings _settings;
        
        
        public CustomerReceipts()
        {
            OnBeforeSave += BeforeSave;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.FilterRows = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
        }

        protected override void Init()
        {
            base.Init();
            // Settings are loaded before the filter component receives them and before the handler
            // that writes back to them is attached.
            _settings = new UserConfiguration<ReceiptGridSettings>().Load();
            PostUtils.AddPostColumn<Receipt>(this);
            FilterComponent.SetSettings(_settings.Filters, false);
            FilterComponent.OnFiltersSelected += FilterComponent_OnFilterSelected;
        }
        
        private void FilterComponent_OnFilterSelected(DynamicGridSelectedFilterSettings settings)
        {
            // Each filter change replaces the stored filters and saves the whole settings object
            // at once.
            _settings.Filters = settings;
            new UserConfiguration<ReceiptGridSettings>().Save(_settings);
        }

        public void CreateToolbarButtons(IPanelHost host)
        {
            AccountsSetupActions.Standard(host);
            // The model and the refresh are passed as delegates, so each is evaluated when a
            // button is used, against the selection at that moment.
            PostUtils.CreateToolbarButtons<Receipt>(host, 
                () => DataModel(Selection.Selected) as IDataModel<Receipt>,
                () => Refresh(false, true));
        }

        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>()
            {
                { CoreUtils.EntityName(typeof(Receipt)), SelectedRows }
            };
        }

        public string SectionName => "Customer Receipts";
        public DataModel DataModel(Selection selection)
        {
            // The model is limited to the IDs of the rows chosen by the given selection.
            var ids = ExtractValues(x => x.ID, selection).ToArray();
            var filter = FilterBuilder.InList(Filter<Receipt>.Where(x => x.ID), ids);
            return new BaseDataModel<Receipt>(filter);
        }

        public void Refresh()
        {
            Refresh(false, true);
        }

        public void Setup()
        {
            Refresh(true, false);
        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
            
        }

        public void Heartbeat(TimeSpan time)
        {
            
        }

        private void BeforeSave(IDynamicEditorForm editor, BaseObject[]? items)
        {
            // Only the first item is examined, and notes that are already non-blank are never
            // overwritten.
            if (items?.FirstOrDefault() is not Receipt receipt) return;
            if (!string.IsNullOrWhiteSpace(receipt.Notes)) return;

            //Invoice receipt grid
            if (editor.Pages.FirstOrDefault(x => x is DynamicManyToManyGrid<InvoiceReceipt, Receipt>) is
                DynamicManyToManyGrid<InvoiceReceipt, Receipt> grid)
            {
                var nums = grid.Data.Rows.Select(r => r.Get<InvoiceReceipt, int>(c => c.Invoice.Number)).ToArray();
                // Invoices 12 and 15 give "Invoices 12, 15", and a single invoice 12 gives
                // "Invoice 12"; with no rows the note becomes "Invoice ".
                receipt.Notes = $"Invoice{(nums.Length > 1 ? "s" : "")} {string.Join(", ", nums)}";
            }
        }
    }
}
