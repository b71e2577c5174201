/*
 * Shows the invoices of a master job and keeps four detail grids (parts, time, lines and bills) in
 * step with the selected invoice. Selecting a row in Invoices hands that invoice to each detail
 * grid and refreshes it. Global invoice settings are loaded once and shared with Parts and Lines.
 * Per-user grid settings are shared with Time, Parts and Bills and written back on every change.
 * The split-panel layout is restored from user settings at construction and saved whenever it
 * changes. InvoiceStockMovementGrid narrows the stock movements it loads according to the
 * configured invoicing strategy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using PrivaTor;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;

using ObmeLor.Core;
using ObmeLor.Wpf;
using System.Threading;
using PRS.Shared;
using ObmeLor.DynamicGrid;
using Selnoto.Classes;
using ObmeLor.Configuration;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for InvoicePanel.xaml
    /// </summary>
    public partial class InvoicePanel : UserControl, IPanel<Invoice>, IMasterDetailControl<Job>
    {

        /// <summary>
        /// Global configuration, shared by all users; the setup action edits it and pushes it to
        /// Parts and Lines.
        /// </summary>
        private InvoicePanelSettings _settings;
        private InvoicePanelUserSettings _userSettings;
        /// <summary>
        /// One instance is given to the Time, Parts and Bills grids, so a change made through any
        /// of them reaches the single save handler.
        /// </summary>
        private InvoiceableGridSettings _gridSettings;

        public InvoicePanel()
        {
            InitializeComponent();

            Invoices.OnSelectItem += Invoices_OnSelectItem;
            _settings = new GlobalConfiguration<InvoicePanelSettings>().Load();
            _userSettings = UserConfiguration.Load<InvoicePanelUserSettings>();
            _gridSettings = UserConfiguration.Load<InvoiceableGridSettings>();

            Time.InvoiceGridSettings = _gridSettings;
            Parts.InvoiceGridSettings = _gridSettings;
            Bills.InvoiceGridSettings = _gridSettings;

            Parts.InvoiceSettings = _settings;
            Lines.InvoiceSettings = _settings;

            _gridSettings.PropertyChanged += GridSettings_PropertyChanged;

            // Restores the saved layout; DynamicSplitPanel_OnChanged keeps these two values up to
            // date.
            SplitPanel.View = _userSettings.View;
            SplitPanel.AnchorWidth = _userSettings.AnchorWidth;
        }

        private void GridSettings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The whole user settings object is written back on each property change, not just the
            // changed property.
            UserConfiguration.Save(_gridSettings);
        }

        public Job? Master
        {
            get
            {
                // The getter reads from Invoices only, so Lines.Job is set here but never read
                // back.
                return Invoices.Master;
            }
            set
            {
                Invoices.Master = value;
                Lines.Job = value;
            }
        }

        public bool IsReady { get; set; }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public Dictionary<string, object[]> Selected()
        {
            // The selected invoice rows are keyed by the entity name of Invoice.
            return new Dictionary<string, object[]>() { { CoreUtils.EntityName(typeof(Invoice)), Invoices.SelectedRows } };
        }

        public void CreateToolbarButtons(IPanelHost host)
        {
            AccountsSetupActions.Standard(host);
            AccountsSetupActions.InvoiceStatuses(host);
            host.CreateSetupSeparator();
            host.CreateSetupAction(new PanelAction()
            {
                Caption = "Invoices Settings",
                ImageSource = Lucide.pencil,
                OnExecute = (PanelAction action) =>
                {
                    // Saving and reassigning happen only when the editor returns true; a cancelled
                    // edit leaves the stored configuration untouched.
                    if (DynamicGridUtils.EditObject(_settings))
                    {
                        new GlobalConfiguration<InvoicePanelSettings>().Save(_settings);
                        Parts.InvoiceSettings = _settings;
                        Lines.InvoiceSettings = _settings;
                    }
                }
            });

            // The data model is built lazily from the current selection when a post button runs,
            // and the invoice list is refreshed afterwards.
            PostUtils.CreateToolbarButtons<Invoice>(host, () => DataModel(Selection.Selected) as IDataModel<Invoice>, () => Invoices.Refresh(false, true), true);
        }

        public void Setup()
        {
            Invoices.Refresh(true, false);
            Parts.Refresh(true, false);
            Time.Refresh(true, false);
            Lines.Refresh(true, false);
            Bills.Refresh(true, false);
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }

        public void Refresh()
        {
            Invoices.Refresh(false, true);
        }

        public string SectionName { get => "Invoice Grid"; }

        public DataModel DataModel(Selection selection)
        {
            // For example, three selected rows give three IDs, and the model then loads only the
            // invoices whose ID is in that list.
            Guid[] ids = Invoices.ExtractValues(x => x.ID, selection).ToArray();

            return new InvoiceDataModel(FilterBuilder.InList<Invoice, Guid>(Filter<Invoice>.Where(x => x.ID), ids));
        }

        public void Heartbeat(TimeSpan time)
        {
        }


        private void Invoices_OnSelectItem(object? sender, DynamicGridSelectionEventArgs e)
        {
            // Only the first selected row is used; with no rows, null is passed to every detail
            // grid before it refreshes.
            Invoice? invoice = e.Rows?.FirstOrDefault()?.ToObject<Invoice>();

            Parts.Invoice = invoice;
            Parts.Refresh(false, true);

            Time.Invoice = invoice;
            Time.Refresh(false, true);

            Lines.Invoice = invoice;
            Lines.Refresh(false,true);

            Bills.Invoice = invoice;
            Bills.Refresh(false, true);
        }

        private void DynamicSplitPanel_OnChanged(object? sender, DynamicSplitPanelSettings e)
        {
            // The values are read from SplitPanel itself rather than from the event arguments.
            _userSettings.View = SplitPanel.View;
            _userSettings.AnchorWidth = SplitPanel.AnchorWidth;
            new UserConfiguration<InvoicePanelUserSettings>().Save(_userSettings);
        }
    }


    /// <summary>
    /// A stock movement grid for the selected invoice that adds a strategy-dependent filter before
    /// handing the load to the base grid.
    /// </summary>
    public class InvoiceStockMovementGrid : InvoiceableGrid<StockMovement>, ISpecificGrid
    {

        private InvoicePanelSettings _invoiceSettings;
        public InvoicePanelSettings InvoiceSettings
        {
            get => _invoiceSettings;
            set
            {
                _invoiceSettings = value;
                // Refreshing only once the grid is ready avoids a load during setup when the panel
                // assigns settings.
                if(IsReady)
                    Refresh(false, true);
            }
        }

        protected override Expression<Func<StockMovement, JobLink>> JobColumn => x => x.Job;

        public InvoiceStockMovementGrid() : base()
        {
            // Loads its own copy so the grid has settings before the panel assigns the shared
            // instance.
            _invoiceSettings = new GlobalConfiguration<InvoicePanelSettings>().Load();
            ColumnsTag = "InvoiceParts";
            HiddenColumns.Add(x => x.Transaction);
        }

        public override DynamicGridColumns GenerateColumns()
        {
            return StockMovementGrid.StandardColumns();
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            // Cleared after the base call so that only the options listed below remain enabled.
            options.Clear();
            options.EditRows = true;
            options.RecordCount = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
            options.FilterRows = true;
            options.PageSize = 1000;   
        }

        protected override void Reload(Filters<StockMovement> criteria, Columns<StockMovement> columns, ref SortOrder<StockMovement> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {

            // With no invoice, or an invoice with an empty ID, no strategy filter is added and the
            // criteria pass to the base unchanged.
            if (Invoice is not null && Invoice.ID != Guid.Empty)
            {

                Guid jobId = Invoice.Job.ID;

                // Strategies not listed here add no filter.
                switch (InvoiceSettings.InvoicingStrategy)
                {
                    case InvoicingStrategy.Normal:
                        // Normal strategy: only Receive movements are shown.
                        criteria.Add(FilterBuilder.IsEqualTo<StockMovement, StockMovementType>(Filter<StockMovement>.Where(x => x.Type), StockMovementType.Receive));
                        break;
                    case InvoicingStrategy.WeatherboardsMoveToWoodSupplier:

                        // Issue movements, the materials issued under this strategy.
                        Filter<StockMovement> JobMaterials = FilterBuilder.IsEqualTo<StockMovement, StockMovementType>(Filter<StockMovement>.Where(x => x.Type), StockMovementType.Issue);

                        // TransferOut movements whose TransferID appears among TransferIn
                        // movements on a job other than the invoice's job. The job condition
                        // applies only to the inner query.
                        Filter<StockMovement> ReceivedWeatherboards =
                            FilterBuilder.InQuery
                            (
                                FilterBuilder.IsEqualTo<StockMovement, StockMovementType>(Filter<StockMovement>.Where(x => x.Type), StockMovementType.TransferOut)
                                    .And(x => x.TransferID),
                                FilterBuilder.IsEqualTo<StockMovement, StockMovementType>(
                                    FilterBuilder.IsNotEqualTo<StockMovement, Guid>(Filter<StockMovement>.Where(x => x.Job.ID), jobId)
                                        .And(x => x.Type),
                                    StockMovementType.TransferIn),
                                x => x.TransferID
                            );

                        // The mirror case: TransferIn movements whose TransferID matches a
                        // TransferOut movement on another job.
                        Filter<StockMovement> TransferredWeatherboards =
                            FilterBuilder.InQuery
                            (
                                FilterBuilder.IsEqualTo<StockMovement, StockMovementType>(Filter<StockMovement>.Where(x => x.Type), StockMovementType.TransferIn)
                                    .And(x => x.TransferID),
                                FilterBuilder.IsEqualTo<StockMovement, StockMovementType>(
                                    FilterBuilder.IsNotEqualTo<StockMovement, Guid>(Filter<StockMovement>.Where(x => x.Job.ID), jobId)
                                        .And(x => x.Type),
                                    StockMovementType.TransferOut),
                                x => x.TransferID
                            );

                        // The three filters are combined with OR into one criterion, so a movement
                        // appears if it meets any of them.
                        criteria.Add(
                            JobMaterials.Or(ReceivedWeatherboards).Or(TransferredWeatherboards)
                        );

                        break;
                }

            }


            // The base load runs in every case, with or without the added criterion.
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
