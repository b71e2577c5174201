/*
 * Shows the items of one picking list and lets users mark items as picked, either per row through
 * the end image column or for the whole selection through the "Mark as Picked" button. It also
 * lets users set or clear the list's stock-update timestamp. Reload limits rows to the current
 * Master and sorts them by creation time. After each toggle, refresh or save, CheckStockButton and
 * CheckPickButton recompute the two toolbar buttons from the rows' Done flags, their Location.ID
 * and Master.StockUpdated. Adding a new item, or editing one that is not done, opens
 * PickingListItemEditor. That editor is given a product list that the constructor starts querying
 * in the background.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;


using Syncfusion.UI.Xaml.Grid;

using System.Collections.Concurrent;
using System.Windows.Controls;

using Xceed.Wpf.Toolkit;


namespace PrivaTor
{
    using System.ComponentModel;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Reflection.Metadata.Ecma335;
    using System.Runtime.ExceptionServices;
    using System.Threading;
    using System.Threading.Channels;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Media;

    using Selnoto.Classes;

    using ObmeLor.Core;

    using PRS.Shared;

    using PrivaTor.Panels.PickingLists;


    internal class PickingListItemGrid : DynamicDataGrid<PickingListItem>, ISpecificGrid, IMasterDetailControl<PickingList, PickingListItem>
    {
        private static readonly ImageSource tick = Lucide.check_circle;
        /// <summary>
        /// Faded variant used by Done_Image for rows whose ID is still empty.
        /// </summary>
        private static readonly ImageSource warning = ImageUtils.Fade(Lucide.circle_alert, 0.5f);
        private static readonly ImageSource plus = Lucide.circle_plus;
        private static readonly ImageSource minus = Lucide.minus;
        private static readonly ImageSource _forklift = Lucide.forklift;

        /// <summary>
        /// Started in the constructor and read through GetProducts, which blocks on Result; it is
        /// restarted only if it is null.
        /// </summary>
        private Task<List<Product>> _products;

        /// <summary>
        /// Both buttons start collapsed; only CheckPickButton and CheckStockButton make them
        /// visible again.
        /// </summary>
        private readonly Button _picked;
        private readonly Button _stock;

        public PickingListItemGrid()
            : base()
        {
            _picked = AddEditButton("Mark as Picked", tick, MarkAsPicked_Clicked);
            _picked.Visibility = Visibility.Collapsed;
            _stock = AddEditButton("Update Stock", _forklift, UpdateStock_Clicked);
            _stock.Visibility = Visibility.Collapsed;
            // Passes null as the filter and asks only for Code, Name and ID, enough for the
            // editor's product lookup, while the grid continues loading.
            _products = Task.Run(() => Client.Query<Product>(null, Columns.None<Product>().Add(x => x.Code).Add(x => x.Name).Add(x => x.ID)).ToList<Product>());
        }

        protected override void Init()
        {
            base.Init();

            HiddenColumns.Add(Dimensions.AddDimensionsColumns(Columns.Required<PickingListItem>(), x => x.Dimensions));

            // Later code reads ID, Done, Quantity, ActualQuantity, Location.ID and
            // PickingList.StockUpdated from raw row data, so these columns are registered here as
            // hidden ones.
            HiddenColumns.Add(x => x.PickingList.Job.ID);
            HiddenColumns.Add(x => x.PickingList.ID);
            HiddenColumns.Add(x => x.PickingList.JobScope.ID);
            HiddenColumns.Add(x => x.PickingList.Filled);
            HiddenColumns.Add(x => x.PickingList.Archived);
            HiddenColumns.Add(x => x.PickingList.StockUpdated);
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.JobRequisitionItem.ID);
            HiddenColumns.Add(x => x.SourceJRI.ID);
            HiddenColumns.Add(x => x.Product.ID);
            HiddenColumns.Add(x => x.Product.NonStock);
            HiddenColumns.Add(x => x.Product.DefaultInstance.Style.ID);
            HiddenColumns.Add(x => x.Product.Chargeable);
            HiddenColumns.Add(x => x.Style.ID);
            HiddenColumns.Add(x => x.Style.Code);
            HiddenColumns.Add(x => x.Quantity);

            HiddenColumns.Add(x => x.Code);
            HiddenColumns.Add(x => x.BarCode);
            HiddenColumns.Add(x => x.Location.ID);
            HiddenColumns.Add(x => x.Location.Code);
            HiddenColumns.Add(x => x.Location.Description);

            HiddenColumns.Add(x => x.EditType);
            HiddenColumns.Add(x => x.ActualQuantity);
            HiddenColumns.Add(x => x.Done);

            HiddenColumns.Add(x => x.Image.ID);
            HiddenColumns.Add(x => x.Image.FileName);

            ActionColumns.Add(new DynamicImageManagerColumn<PickingListItem>(this, x => x.Image, true) { Position = DynamicActionColumnPosition.Start});
            // Picked-status column at the far end: Done_Image chooses its icon and Done_Click
            // toggles the row.
            ActionColumns.Add(new DynamicImageColumn(Done_Image, Done_Click) { Position = DynamicActionColumnPosition.End});
 
        }

        private bool MarkAsPicked_Clicked(Button button, CoreRow[] rows)
        {
            // A null or empty selection leaves everything unchanged.
            if (rows?.Any() != true)
            {
                return false;
            }
            var items = rows.Select(x => x.ToObject<PickingListItem>()).ToArray();

            foreach (var item in items)
            {
                // Each item flips independently, but CheckPickButton only shows this button when
                // all selected rows share one Done value, so they all move the same way. With
                // Quantity 5, marking as picked sets ActualQuantity to 5, and clearing sets it
                // back to 0.
                item.Done = !item.Done;
                item.ActualQuantity = item.Done ? item.Quantity : 0;
            }

            // The save callback is empty, so the row updates below don't wait on or depend on the
            // save's outcome.
            Client.Save(items, "Pick Status Updated", (o, e) => { });

            foreach (var row in rows)
            {
                // Rows and items are paired by ID so the grid cells show the new Done and
                // ActualQuantity without a reload.
                var match = items.FirstOrDefault(x => x.ID == row.Get<PickingListItem, Guid>(c => c.ID, true));
                if (match != null)
                {
                    row.Set<PickingListItem, bool>(c => c.Done, match.Done);
                    row.Set<PickingListItem, double>(c => c.ActualQuantity, match.ActualQuantity);
                    InvalidateRow(row);
                }
            }
            CheckStockButton();
            CheckPickButton();
            return false;

            
        }

        protected override void SelectItems(CoreRow[] rows)
        {
            base.SelectItems(rows);
            CheckPickButton();
        }

        /// <summary>
        /// Ensures that the "Picked" button has the correct text (marked as picked or cleared) and visibility (if items with variable done flags are selected, then we should not show the button).
        /// </summary>
        private void CheckPickButton()
        {
            // Distinct Done values across the selection; no selection yields an empty array, which
            // hides the button below.
            var selectedDoneFlags = SelectedRows?.Select( r => r.Get<PickingListItem, bool>( x => x.Done, true)).Distinct().ToArray() ?? Array.Empty<bool>();

            // Any selected row without a location blocks picking for the whole selection.
            var stockNotUpdated = SelectedRows?.Any(r => r.Get<PickingListItem, Guid>( x => x.Location.ID, true) == Guid.Empty) == true;

            // Hidden unless exactly one Done value is present and the list's stock is not yet
            // updated. Selecting a done row and an undone row gives two flags, so the button
            // collapses; two undone rows give one false flag, so "Mark as Picked" shows.
            if (selectedDoneFlags.Length != 1 || stockNotUpdated || Master?.StockUpdated.IsEmpty() == false)
            {
                _picked.Visibility = Visibility.Collapsed;
            }
            else if (selectedDoneFlags[0])
            {
                UpdateButton(_picked, minus, "Clear Items");
                _picked.Visibility = Visibility.Visible;
            }
            else
            {
                UpdateButton(_picked, plus, "Mark as Picked");
                _picked.Visibility = Visibility.Visible;
            }
        }

        private bool Done_Click(CoreRow row)
        {
            // Applies the same guards as CheckPickButton: rows without a location and lists whose
            // stock has been updated can't be toggled.
            if (row is null
                || row.Get<PickingListItem, Guid>(x => x.Location.ID, true) == Guid.Empty
                || Master?.StockUpdated.IsEmpty() == false )
            {
                return false;
            }


            var item = row.ToObject<PickingListItem>();
            item.Done = !item.Done;
            // Same rule as the bulk button: picked means the full Quantity, unpicked means 0.
            item.ActualQuantity = item.Done ? item.Quantity : 0;
            Client.Save(item, item.Done ? "Marked as Picked" : "Marked as unpicked", (o, e) => { });

            row.Set<PickingListItem, bool>(x => x.Done, item.Done);
            row.Set<PickingListItem, double>(x => x.ActualQuantity, item.ActualQuantity);
            InvalidateRow(row);
            
            CheckStockButton();
            CheckPickButton();
            return false;
        }

        private void CheckStockButton()
        {
            bool stockUpdated = Master?.StockUpdated.IsEmpty() == false;

            // An empty grid counts as not done, so the stock button stays hidden until at least
            // one row exists and every row is done.
            bool allDone = Data.Rows.Any() && Data.Rows.All(r => r.Get<PickingListItem, bool>(x => x.Done, true));
            
            // Unlike allDone, which scans every row, this check looks only at the selected rows.
            var hasPendingItems = SelectedRows?.Any(r => r.Get<PickingListItem, Guid>(x => x.Location.ID, true) == Guid.Empty) == true;

            _stock.Visibility = allDone && !hasPendingItems && StockButtonVisible ? Visibility.Visible : Visibility.Collapsed;

            // The caption follows the current stock state even while the button is collapsed.
            UpdateButton(_stock, _forklift, stockUpdated ? "Clear Stock Movements" : "Update Stock Holdings");

        }

        private bool UpdateStock_Clicked(Button button, CoreRow[] rows)
        {
            if (Master is null)
            {
                return false;
            }

            // Toggles the timestamp: empty becomes now, and a set value is cleared by writing
            // DateTime.MinValue.
            Master.StockUpdated = Master.StockUpdated.IsEmpty()
                    ? DateTime.Now
                    : DateTime.MinValue;

            Client.Save(Master, "Updated Stock Movements");
            // Listeners are told the master list changed, since its StockUpdated value now
            // differs.
            OnPickingListChanged?.Invoke(this, EventArgs.Empty);

            CheckStockButton();
            CheckPickButton();

            return false;
        }

        private ImageSource Done_Image(CoreRow row)
        {
            if (row is null)
            {
                return tick;
            }

            // A row with an empty ID gets the warning icon instead of a picked or blank state.
            if (row.Get<PickingListItem, Guid>(c => c.ID, true) == Guid.Empty)
            {
                return warning;
            }

            // Undone rows show no image at all.
            if (!row.Get<PickingListItem, bool>(x => x.Done, true))
            {
                return null;
            }

            return tick;
        }


        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.SelectColumns = true;
            options.FilterRows = true;
            options.HideDatabaseFilters = true;

            options.HideDirectEditButton = true;
            options.RecordCount = true;
            options.AddRows = true;
            options.EditRows = true;
            options.DeleteRows = true;
        }

        protected override void Reload(Filters<PickingListItem> criteria, Columns<PickingListItem> columns, ref SortOrder<PickingListItem> sort,
            CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The caller's criteria are narrowed to the current master, and any incoming sort is
            // replaced with creation order.
            criteria.Add(MasterDetailFilter);
            sort = new SortOrder<PickingListItem>(x => x.Created);
            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override void OnAfterRefresh()
        {
            base.OnAfterRefresh();
            CheckStockButton();

        }

        protected override void DoAfterSave(IDynamicEditorForm editor, PickingListItem[] items)
        {
            base.DoAfterSave(editor, items);
            CheckStockButton();
        }

        /// <summary>
        /// Set by the owning view; while it is null the filter returns no rows and creation or
        /// deletion is refused.
        /// </summary>
        public PickingList Master { get; set; }

        /// <summary>
        /// Gate set by the owner; the stock button stays hidden while this is false, whatever the
        /// rows hold.
        /// </summary>
        public bool StockButtonVisible { get; set; }

        /// <summary>
        /// Passed straight to PickingListItemEditor when it opens.
        /// </summary>
        public bool AllowActual { get; set; }

        public event EventHandler OnPickingListChanged;

        /// <summary>
        /// With no master a None filter is used, so the grid loads nothing rather than every item.
        /// </summary>
        public Filter<PickingListItem> MasterDetailFilter
        {
            get
            {
                if (Master == null)
                    return new Filter<PickingListItem>().None();
                
                return Filter<PickingListItem>.Where(x => x.PickingList.ID).IsEqualTo(Master.ID);
            }
        }

        private List<Product> GetProducts()
        {
            if (_products == null)
            {
                _products = Task.Run(() => Client.Query<Product>(null, Columns.None<Product>().Add(x => x.Code).Add(x => x.Name).Add(x => x.ID)).ToList<Product>());
            }
            // Blocks the calling thread until the product query finishes; a failure in that query
            // surfaces here.
            return _products.Result;
        }

        private void DoEdit(CoreRow row)
        {
            // The creation rules also guard edits of existing rows, so filled or unselected lists
            // can't be changed here.
            if (!CanCreateItems())
            {
                return;
            }

            // A null row means an add: a fresh item linked to Master from CreateItem.
            var item = row?.ToObject<PickingListItem>() ?? CreateItem();
           
            if (item.Done)
            {
                MessageWindow.ShowMessage("Cannot edit an item that is marked as done!", "Error");
                return;
            }
            
            
            // The editor receives GetProducts as a delegate rather than the list itself.
            var editor = new PickingListItemEditor(GetProducts, item, AllowActual);
            if (editor.ShowDialog() == true)
            {
                // Only a confirmed dialog with a result triggers a refresh and change
                // notification.
                if (editor.Result != null)
                {
                    Refresh(false, true);
                    DoChanged();
                }
            }
        }

        protected override void DoEdit()
        {
            var rows = SelectedRows;
            // Editing applies only when exactly one row is selected.
            if (rows.Length != 1)
            {
                return;
            }

            // Done rows go to the base editor; InitialiseEditorForm makes editors read-only
            // whenever any item is done.
            if (rows[0].Get<PickingListItem, bool>(x => x.Done, true))
            {
                base.DoEdit();
            }
            else
            {
                DoEdit(rows[0]);
            }
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false) 
        {
            // Adding always uses the custom editor path with no existing row.
            DoEdit(null);
        }

        public override void InitialiseEditorForm(IDynamicEditorForm editor, PickingListItem[] items, Func<Type, CoreTable> pageDataHandler = null, bool preloadPages = false)
        {
            base.InitialiseEditorForm(editor, items, pageDataHandler, preloadPages);

            if (items.Any(x => x.Done))
            {
                editor.ReadOnly = true;
            }
        }
        #region Item Loading

        protected override bool CanCreateItems()
        {
            if (!base.CanCreateItems())
            {
                return false;
            }

            // Silent refusal without edit rights; the two checks below show a message before
            // refusing.
            if ( !Security.CanEdit<PickingList>() || !Security.CanEdit<PickingListItem>() )
            {
                return false;
            }

            if (Master is null || Master.ID == Guid.Empty)
            {
                MessageWindow.ShowMessage("Please select a requisition.", "No requisition selected");
                return false;
            }

            if (Master.Filled.IsNotEmpty())
            {
                MessageWindow.ShowMessage("Cannot modify a filled requisition.", "Requisition already filled");
                return false;
            }

            return true;

        }

        public override PickingListItem CreateItem()
        {
            var result = base.CreateItem();
            // Links the new item to Master and its job; with no master, an empty Guid and empty
            // link objects are used instead.
            result.PickingList.ID = Master?.ID ?? Guid.Empty;
            result.PickingList.Synchronise(Master ?? new PickingList());

            result.Job.ID = Master?.Job.ID ?? Guid.Empty;
            result.Job.Synchronise(Master?.Job ?? new JobLink());

            
            // New items default to a quantity of 1.
            result.Quantity = 1;
            return result;
        }

        protected override void OnAfterEditorValueChanged(DynamicEditorGrid grid, PickingListItem[] items, AfterEditorValueChangedArgs args, Dictionary<string, object> changes)
        {
            base.OnAfterEditorValueChanged(grid, items, args, changes);

            // Charges are recalculated only when the product, the dimensions or the style change.
            if (args.ColumnName.Equals("Product.ID")
                || args.ColumnName.Equals("Dimensions")
                || args.ColumnName.StartsWith("Dimensions.")
                || args.ColumnName.Equals("Style.ID"))
            {
                // Created on first use and reused for later edits.
                _chargeData ??= new PickingListItem.PickingListItemChargeData();
                PickingListItem.UpdateCharge(items, changes, _chargeData);
            }
        }

        #endregion

        /// <summary>
        /// Applies the same rights, master and filled checks as CanCreateItems.
        /// </summary>
        protected override bool CanDeleteItems(params CoreRow[] rows)
        {
            if (!base.CanDeleteItems(rows))
            {
                return false;
            }

            if (!Security.CanEdit<PickingList>() || !Security.CanEdit<PickingListItem>())
            {
                return false;
            }

            if (Master is null || Master.ID == Guid.Empty)
            {
                MessageWindow.ShowMessage("Please select a requisition.", "No requisition selected");
                return false;
            }


            if (Master.Filled.IsNotEmpty())
            {
                MessageWindow.ShowMessage("Cannot modify a filled requisition.", "Requisition already filled");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shared charge state handed to PickingListItem.UpdateCharge; it stays null until the
        /// first relevant editor change.
        /// </summary>
        private PickingListItem.PickingListItemChargeData _chargeData;
    }
}
