/*
 * Shows a consignment list with two linked detail grids and a header of text fields. Selecting a
 * consignment fills the header and points the parcel and item grids at it, and selecting a parcel
 * narrows the item grid further. Setup restores the type, category and status filters and the
 * split layout from per-user settings. The change handlers save them back, but each filter handler
 * does nothing until IsReady is true. When the item grid reports a change, the consignment's
 * actual warehouse arrival and closed dates are set or cleared from the items' received dates and
 * saved; the file also holds a customer activity grid limited to one customer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public partial class ConsignmentsPanel: IPanel<Consignment>
    {
        private ConsignmentScreenSettings settings;
        private readonly List<Tuple<Guid, string>> _categories = new List<Tuple<Guid, string>>();
        private readonly List<Tuple<Guid, string>> _types = new List<Tuple<Guid, string>>();
        
        public ConsignmentsPanel()
        {
            InitializeComponent();
            // The delegate reads the parcel grid's Data each time it is called, so the item grid
            // sees whatever parcels were last loaded there.
            ConsignmentItems.GetParcels = () => ConsignmentParcels.Data;
            
            // Each field listed here is one that LoadConsigmment or the selection handler reads
            // from the selected row.
            Consignments.HiddenColumns.Add(x => x.Supplier.Code);
            Consignments.HiddenColumns.Add(x => x.Supplier.Name);
            Consignments.HiddenColumns.Add(x => x.Number);
            Consignments.HiddenColumns.Add(x => x.Type.Description);
            Consignments.HiddenColumns.Add(x => x.Origin);
            Consignments.HiddenColumns.Add(x => x.Description);
            Consignments.HiddenColumns.Add(x => x.EstimatedDispatchDate);
            Consignments.HiddenColumns.Add(x => x.EstimatedPortArrival);
            Consignments.HiddenColumns.Add(x => x.EstimatedWarehouseArrival);
            Consignments.HiddenColumns.Add(x => x.ActualDispatchDate);
            Consignments.HiddenColumns.Add(x => x.ActualPortArrival);
            Consignments.HiddenColumns.Add(x => x.ActualWarehouseArrival);
            Consignments.HiddenColumns.Add(x => x.Closed);

            Consignments.OnSelectItem += (o, e) =>
            {
                // With no selection the row is null, so the ID falls back to CoreUtils.FullGuid
                // and completed is true.
                var row = e.Rows?.FirstOrDefault();
                var consignmentID = row?.Get<Consignment, Guid>(x => x.ID) ?? CoreUtils.FullGuid;
                // A consignment counts as completed once its Closed date is non-empty.
                var completed = row == null || !CoreUtils.IsEmpty(row.Get<Consignment, DateTime>(x => x.Closed));
                LoadConsigmment(row);
                
                ConsignmentParcels.ConsignmentID = consignmentID;
                ConsignmentParcels.Completed = completed;
                ConsignmentParcels.Refresh();
                
                ConsignmentItems.ConsignmentID = consignmentID;
                // The parcel choice is reset to FullGuid, the value the parcel selection handler
                // uses when no parcel is selected, so a parcel from the previous consignment does
                // not carry over.
                ConsignmentItems.ParcelID = CoreUtils.FullGuid;
                ConsignmentItems.Completed = completed;
                ConsignmentItems.Refresh();
            };

            ConsignmentItems.OnChanged += ConsignmentItemsChanged;
        }
        
        public bool IsReady { get; set; }
        
        public event DataModelUpdateEvent OnUpdateDataModel;

        public void CreateToolbarButtons(IPanelHost host)
        {
            // The setup action is only offered to users who may view consignment types.
            if (Security.CanView<ConsignmentType>())
            {
                host.CreateSetupAction(new PanelAction("Consignment Types", Lucide.clipboard_list,
                    action => { new MasterList(typeof(ConsignmentType)).ShowDialog(); }));
            }
        }

        public string SectionName => "Consignments";

        public DataModel DataModel(Selection selection)
        {
            // The model is filtered to exactly the IDs of the consignments picked out by the
            // selection.
            var ids = Consignments.ExtractValues(c => c.ID, selection).ToArray();
            
            return new BaseDataModel<Consignment>(
                FilterBuilder.InList(Filter<Consignment>.Where(x => x.ID), ids));
        }

        public void Heartbeat(TimeSpan time)
        {
        }

        public void Refresh()
        {
            Consignments.Refresh();
        }

        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>();
        }

        public void Setup()
        {
            settings = new UserConfiguration<ConsignmentScreenSettings>().Load();
            // Anchor and List map across directly, and any other saved view falls back to
            // SplitDocked.
            SplitPanel.View = settings.ViewType == ScreenViewType.Anchor ? DynamicSplitPanelView.Anchor :
                settings.ViewType == ScreenViewType.List ? DynamicSplitPanelView.List : DynamicSplitPanelView.SplitDocked;
            SplitPanel.AnchorWidth = settings.AnchorWidth;

            // Index 1 is the show-all entry, the same meaning StatusList_SelectionChanged uses.
            // The handler is attached only after the index is set, so setting it here does not run
            // the handler.
            StatusList.SelectedIndex = settings.ShowAll != false ? 1 : 0;
            StatusList.SelectionChanged += StatusList_SelectionChanged;
            
            // Each list starts with a FullGuid entry that stands for no filter; the loaded lookups
            // are appended after it.
            _types.Add(new Tuple<Guid, string>(CoreUtils.FullGuid, "All Types"));
            _categories.Add(new Tuple<Guid, string>(CoreUtils.FullGuid, "All Categories"));

            // Both lookup tables are requested together, and Query must run before LoadLookups
            // reads the results through query.Get.
            var query = new MultiQuery();
            query.Add<ConsignmentType>(LookupFactory.DefineFilter<ConsignmentType>(), LookupFactory.DefineColumns<ConsignmentType>(),
                LookupFactory.DefineSort<ConsignmentType>());
            query.Add<PurchaseOrderCategory>(LookupFactory.DefineFilter<PurchaseOrderCategory>(), LookupFactory.DefineColumns<PurchaseOrderCategory>(),
                LookupFactory.DefineSort<PurchaseOrderCategory>());
            query.Query();
            
            LoadLookups<ConsignmentType>(query, _types, x => x.Description);
            TypeList.ItemsSource = _types;
            // A saved type is restored only if it is still among the loaded types; otherwise the
            // All Types entry is selected.
            TypeList.SelectedValue = _types.Any(x => x.Item1 == settings.SelectedType)
                ? settings.SelectedType : CoreUtils.FullGuid;
            Consignments.SelectedType = (Guid)TypeList.SelectedValue;
            TypeList.SelectionChanged += TypeList_SelectionChanged;
            
            LoadLookups<PurchaseOrderCategory>(query, _categories, x => x.Description);
            CategoryList.ItemsSource = _categories;
            CategoryList.SelectedValue = _categories.Any(x => x.Item1 == settings.SelectedCategory)
                ? settings.SelectedCategory : CoreUtils.FullGuid;
            Consignments.SelectedCategory = (Guid)CategoryList.SelectedValue;
            CategoryList.SelectionChanged += CategoryList_SelectionChanged;

            Consignments.ShowAll = settings.ShowAll;
            // The tag is "Anchor" only in anchor view, the same rule SplitPanel_OnChanged applies
            // when the layout changes.
            Consignments.ColumnsTag = settings.ViewType == ScreenViewType.Anchor ? settings.ViewType.ToString() : "";
            
            Consignments.Refresh(true, false);
            ConsignmentParcels.Refresh(true, false);
            ConsignmentItems.Refresh(true, false);
        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
        }

        /// <summary>
        /// Example with three items: if one has a received date, someReceived is true and
        /// allReceived is false, so an empty arrival date is set to now and any Closed date is
        /// cleared. Once all three are received, Closed is also set. With no items, allReceived is
        /// true and someReceived is false, so the arrival date is cleared and Closed is set.
        /// </summary>
        private void ConsignmentItemsChanged(object sender, EventArgs args)
        {
            // The consignment is looked up in the rows already loaded, by the ID the item grid was
            // last pointed at.
            var consignment = Consignments.Data.Rows.FirstOrDefault(r => 
                r.Get<Consignment, Guid>(c => c.ID).Equals(ConsignmentItems.ConsignmentID));
            if (consignment is null)
            {
                MessageBox.Show("Cannot find Consignment");
                return;
            }

            var c = consignment.ToObject<Consignment>();

            bool allReceived = !ConsignmentItems.Data.Rows
                .Any(r => CoreUtils.IsEmpty(r.Get<PurchaseOrderItem, DateTime>(c => c.ReceivedDate)));
            bool someReceived = ConsignmentItems.Data.Rows
                .Any(r => !CoreUtils.IsEmpty(r.Get<PurchaseOrderItem, DateTime>(c => c.ReceivedDate)));
            
            if (someReceived)
            {
                // An arrival date that is already set is kept, so the first receipt time is not
                // overwritten.
                if(CoreUtils.IsEmpty(c.ActualWarehouseArrival))
                    c.ActualWarehouseArrival = DateTime.Now;
            }
            else if(!CoreUtils.IsEmpty(c.ActualWarehouseArrival))
                c.ActualWarehouseArrival = DateTime.MinValue;

            if(allReceived)
            {
                if (CoreUtils.IsEmpty(c.Closed))
                    c.Closed = DateTime.Now;
            }
            else if (!CoreUtils.IsEmpty(c.Closed))
                c.Closed = DateTime.MinValue;
            
            // The save and the reload only happen when a date actually changed. Refresh reloads
            // the consignment grid, so the new dates show in the list.
            if (c.IsChanged())
            {
                // The wait cursor stays until the end of this block, covering both the save and
                // the refresh.
                using var _ = new WaitCursor();
                new Client<Consignment>().Save(c, "Consignment Closed Date Updated");
                Refresh();
            }
        }

        /// <summary>
        /// Empty dates show as a blank field rather than as a formatted date.
        /// </summary>
        private string CheckDate(DateTime date) => !CoreUtils.IsEmpty(date) ? date.ToShortDateString() : "";
        
        /// <summary>
        /// A null row clears every header field.
        /// </summary>
        private void LoadConsigmment(CoreRow row)
        {
            SupplierCode.Text = row == null ? "" : row.Get<Consignment, string>(x => x.Supplier.Code);
            SupplierName.Text = row == null ? "" : row.Get<Consignment, string>(x => x.Supplier.Name);
            Number.Text = row == null ? "" : row.Get<Consignment, string>(x => x.Number);
            Type.Text = row == null ? "" : row.Get<Consignment, string>(x => x.Type.Description);
            Origin.Text = row == null ? "" : row.Get<Consignment, string>(x => x.Origin);
            Description.Text = row == null ? "" : row.Get<Consignment, string>(x => x.Description);
            EstShip.Text = row == null ? "" : CheckDate(row.Get<Consignment, DateTime>(x => x.EstimatedDispatchDate));
            EstPort.Text = row == null ? "" : CheckDate(row.Get<Consignment, DateTime>(x => x.EstimatedPortArrival));
            EstArrival.Text = row == null ? "" : CheckDate(row.Get<Consignment, DateTime>(x => x.EstimatedWarehouseArrival));
            ActShip.Text = row == null ? "" :CheckDate(row.Get<Consignment, DateTime>(x => x.ActualDispatchDate));
            ActPort.Text = row == null ? "" : CheckDate(row.Get<Consignment, DateTime>(x => x.ActualPortArrival));
            ActArrival.Text = row == null ? "" : CheckDate(row.Get<Consignment, DateTime>(x => x.ActualWarehouseArrival));
        }

        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes are ignored until IsReady, so selections made during setup are neither saved
            // nor cause a refresh.
            if (!IsReady) return;
            Consignments.SelectedCategory = (Guid)CategoryList.SelectedValue;
            // The choice is written back to the user settings and saved at once, so it is restored
            // by the next Setup.
            settings.SelectedCategory = Consignments.SelectedCategory;
            new UserConfiguration<ConsignmentScreenSettings>().Save(settings);
            Refresh();
        }

        private void TypeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsReady) return;
            Consignments.SelectedType = (Guid)TypeList.SelectedValue;
            settings.SelectedType = Consignments.SelectedType;
            new UserConfiguration<ConsignmentScreenSettings>().Save(settings);
            Refresh();
        }

        /// <summary>
        /// One (ID, display text) pair is appended for each row of the query's result for T, after
        /// any entries already in the list.
        /// </summary>
        private void LoadLookups<T>(MultiQuery query, List<Tuple<Guid, string>> lookups,
            System.Linq.Expressions.Expression<Func<T, string>> display) where T : Entity
        {
            foreach (var row in query.Get<T>().Rows)
            {
                lookups.Add(new Tuple<Guid, string>(row.Get<T, Guid>(c => c.ID), row.Get<T, string>(display)));
            }
        }

        private void StatusList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsReady) return;
            // Index 1 means show all; index 0 limits the list, matching the index chosen in Setup.
            Consignments.ShowAll = StatusList.SelectedIndex == 1;
            settings.ShowAll = Consignments.ShowAll;
            new UserConfiguration<ConsignmentScreenSettings>().Save(settings);
            Refresh();
        }

        private void Search_KeyUp(object sender, KeyEventArgs e)
        {
        }

        private void SplitPanel_OnChanged(object sender, DynamicSplitPanelSettings e)
        {
            // This is the reverse of the mapping in Setup. Any view other than Anchor or List is
            // stored as Split.
            settings.ViewType = SplitPanel.View == DynamicSplitPanelView.Anchor ? ScreenViewType.Anchor :
                SplitPanel.View == DynamicSplitPanelView.List ? ScreenViewType.List : ScreenViewType.Split;
            settings.AnchorWidth = SplitPanel.AnchorWidth;
            var tag = settings.ViewType == ScreenViewType.Anchor ? settings.ViewType.ToString() : "";
            // The grid reloads only when the tag changes. Going from list to split keeps the tag
            // "", so nothing reloads, while entering or leaving anchor view does.
            if (Consignments.ColumnsTag != tag)
            {
                Consignments.ColumnsTag = tag;
                Consignments.Refresh(true);
            }
            new UserConfiguration<ConsignmentScreenSettings>().Save(settings);
        }

        private void ConsignmentParcels_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            var row = ConsignmentParcels.SelectedRows.FirstOrDefault();
            // With no parcel selected, ParcelID falls back to FullGuid, the same value set when
            // the consignment changes.
            var parcelID = row?.Get<ConsignmentParcel, Guid>(x => x.ID) ?? CoreUtils.FullGuid;
            ConsignmentItems.ParcelID = parcelID;
            ConsignmentItems.Refresh();
        }
    }

    /// <summary>
    /// An editable grid of customer activities, limited to the customer held in the Customer
    /// property.
    /// </summary>
    public class CustomerActivityGrid : DynamicDataGrid<CustomerActivity>, ICustomerGrid
    {
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.AddRows = true;
            options.EditRows = true;
            options.SelectColumns = true;
            options.DeleteRows = true;
        }

        public Customer Customer { get; set; }

        protected override void Reload(Filters<CustomerActivity> criteria, Columns<CustomerActivity> columns,
            ref SortOrder<CustomerActivity> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Customer must be assigned before a reload, because Customer.ID is read directly to
            // filter the activities to that customer.
            criteria.Add(CoreUtils.LinkValid(Filter<CustomerActivity>.Where(x => x.Customer), Customer.ID));
            base.Reload(criteria, columns, ref sort, token, action);
        }

        public override CustomerActivity CreateItem()
        {
            // New activities are linked to the current customer, and its details are copied onto
            // the link.
            var result = base.CreateItem();
            result.Customer.ID = Customer.ID;
            result.Customer.Synchronise(Customer);
            return result;
        }
        
        protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
        {
            // The customer link gets a NullEditor, so it cannot be edited from the grid.
            if (column.ColumnName.Equals("Customer.ID"))
                return new NullEditor();
            return base.GetEditor(item, column);
        }
        
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // Adding is refused while no customer is chosen, which is when its ID is Guid.Empty.
            if(Customer.ID == Guid.Empty)
            {
                MessageBox.Show("Please select a Customer first!");
                return;
            }

            base.DoAdd();
        }
    }
}
