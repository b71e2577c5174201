/*
 * Hosts three linked grids: locations, the holdings of the chosen location, and its stock
 * movements. It also supplies the panel contract, including a section name, the current selection,
 * a data model filtered to the selected location IDs, and a refresh of every grid. Setup refreshes
 * the grids and wires events. Picking a location pushes it into the holdings and movements grids
 * after a short timer, and a change in either of those grids refreshes the other. When the sync
 * box is ticked, movement rows are narrowed to those matching the single selected holding's
 * product, style, job and dimensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;
using Selnoto.Classes;
using ObmeLor.Wpf;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows;
using ObmeLor.DynamicGrid;
using System.Windows.Threading;
using Syncfusion.Data.Extensions;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for StockLocationPanel.xaml
    /// </summary>
    public partial class StockLocationPanel : UserControl, IPanel<StockLocation>
    {
        public StockLocationPanel()
        {
            InitializeComponent();
        }

        public bool IsReady { get; set; }

        public event DataModelUpdateEvent OnUpdateDataModel;

        public void CreateToolbarButtons(IPanelHost host)
        {
            ProductSetupActions.Standard(host);

        }

        public string SectionName => "Stock Locations";

        /// <summary>
        /// Builds a filter that keeps only locations whose ID is among the IDs pulled from the
        /// location grid for the given selection.
        /// </summary>
        public DataModel DataModel(Selection selection)
            => new BaseDataModel<StockLocation>(Filter<StockLocation>.Where(x => x.ID).InList(Locations.ExtractValues(x => x.ID, selection).ToArray()), null, null);

        public void Heartbeat(TimeSpan time)
        {

        }

        /// <summary>
        /// Refresh all grids on the panel
        /// </summary>
        public void Refresh()
        {
            Locations.Refresh(false, true);
            Holdings.Refresh(false, true);
            Movements.Refresh(false, true);
        }

        public Dictionary<string, object[]> Selected()
            => new Dictionary<string, object[]>() { { CoreUtils.EntityName(typeof(StockLocation)), Locations.SelectedRows } };

        public void Setup()
        {
            Locations.Refresh(false, true);
            Holdings.Refresh(false, true);
            Movements.Refresh(false, true);
            // Movements starts with a blank location object until a location row is picked.
            Movements.Location = new StockLocation();

            // Handlers are attached after the first refresh, and each call to Setup adds another
            // subscription to each event.
            Locations.OnSelectItem += Locations_OnSelectItem;
            Movements.OnChanged += Movements_OnChanged;
            Holdings.OnChanged += Holdings_OnChanged;
        }

        public void Shutdown(CancelEventArgs cancel)
        {

        }

        private void DoCreatePurchaseOrder(PanelAction obj)
        {
            // Does nothing with no selection; with several rows selected only the first row's ID
            // is passed to the window.
            if (!Locations.SelectedRows.Any())
                return;
            var window = new StockTreatmentWindow(Locations.SelectedRows.First().Get<StockLocation, Guid>(c => c.ID, true));
            window.ShowDialog();

        }

        private void Holdings_OnChanged(object sender, EventArgs args)
        {
            // A holdings change reloads movements, and the handler below does the reverse, so the
            // two grids stay in step after edits in either.
            Movements.Refresh(false, true);
        }

        private void Movements_OnChanged(object sender, EventArgs args)
        {
            Holdings.Refresh(false, true);
        }

        private void Locations_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            var row = e.Rows?.FirstOrDefault();
            // When the event has no rows, row is null and the grids below get a null location.
            var locationid = row?.Get<StockLocation, Guid>(c => c.ID, true) ?? CoreUtils.FullGuid;

            // Use a timer to refresh the Holdings and Movements because executing it directly 
            // here causes a null reference exception when the Holdings panel 
            // calls refresh on the Movements grid because the grid data isn't loaded yet
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            // The tick handler stops its own timer first, so it runs once; row is captured, so the
            // location chosen at selection time is used even if the selection changes within the
            // 100 ms.
            timer.Tick += delegate
            {
                timer.Stop();
                var fixedlocation = row?.ToObject<StockLocation>();
                Holdings.Location = fixedlocation;
                Holdings.Refresh(false, true);
                Movements.Location = fixedlocation;
                Movements.Refresh(false, true);
            };
            timer.Start();
        }

        private void _syncMovements_OnChecked(object sender, RoutedEventArgs e)
        {
            // Toggling sync re-runs the movement filter below so rows are shown or hidden at once.
            Movements.Refresh(false, false);
        }

        private void Holdings_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // Changing the selected holding only matters for the movement filter when sync is
            // ticked.
            if(_syncMovements.IsChecked == true) 
                Movements.Refresh(false, false);
        }

        /// <summary>
        /// Helpers for Movements_OnOnFilterRecord
        /// </summary>
        /// <typeparam name="TEntity">The entity type of the column</typeparam>
        /// <typeparam name="TType">The type of the column</typeparam>
        /// <param name="expression">Used to get the name of the coloumn in Movements.Data.Columns</param>
        /// <returns>The index of the column</returns>
        private int GetColumnNumber<TEntity, TType>(Expression<Func<TEntity, TType>> expression)
        {
            // Column names come from the loaded movements data; an expression such as x =>
            // x.Product.ID is turned into a dotted name like Product.ID to match them.
            var columns = Movements.Data.Columns.Select(x => x.ColumnName).ToArray();
            var columnName = CoreUtils.GetFullPropertyName(expression, ".");

            return columns.IndexOf(columnName);
        }

        private int GetColumnNumber(string columnName)
        {
            var columns = Movements.Data.Columns.Select(x => x.ColumnName).ToArray();

            return columns.IndexOf(columnName);
        }

        /// <summary>
        /// A value of -1 marks the indices as not yet looked up; the filter uses MOVEMENT_PRODUCTID
        /// alone as that trigger, so the lookup repeats while the product column cannot be found.
        /// </summary>
        private int MOVEMENT_PRODUCTID = -1, MOVEMENT_STYLEID = -1, MOVEMENT_JOBID = -1, 
            MOVEMENT_LOCATIONID = -1;
        private int[] MOVEMENT_DIMCOL = Array.Empty<int>();

        /// <summary>
        /// Returning true keeps a movement row. With sync ticked and no holding or several holdings
        /// selected, every movement is hidden.
        /// </summary>
        private bool Movements_OnOnFilterRecord(CoreRow row)
        {
            // when _syncMovements is unchecked, filtering not required
            if (_syncMovements.IsChecked != true)
                return true;

            // only one Stock Holding must be selected to filter the movements data
            if (Holdings.SelectedRows.Length != 1)
                return false;

            // calculate column indices, the first time the filter function is called
            if (MOVEMENT_PRODUCTID == -1)
            {
                MOVEMENT_PRODUCTID = GetColumnNumber<StockMovement, Guid>(x => x.Product.ID);
                MOVEMENT_STYLEID = GetColumnNumber<StockMovement, Guid>(x => x.Style.ID);
                MOVEMENT_JOBID = GetColumnNumber<StockMovement, Guid>(x => x.Job.ID);
                MOVEMENT_LOCATIONID = GetColumnNumber<StockMovement, Guid>(x => x.Location.ID);

                MOVEMENT_DIMCOL = Dimensions.GetFilterColumnIndices<StockMovement>(Movements.Data, x=>x.Dimensions);
            }

            // The selected holding is rebuilt for every row tested, so the comparison always uses
            // the current selection.
            StockHolding holding = Holdings.SelectedRows[0].ToObject<StockHolding>();
            StockMovement movement = row.ToObject<StockMovement>();

            // All four values must be equal; a movement for the same product but another style,
            // job or dimension set is left out.
            var match = 
                movement.Product.ID == holding.Product.ID &&
                movement.Style.ID == holding.Style.ID &&
                movement.Job.ID == holding.Job.ID &&
                movement.Dimensions.Equals(holding.Dimensions);

            return match;
        }
    }
}
