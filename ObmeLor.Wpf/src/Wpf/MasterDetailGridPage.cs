/*
 * Master-detail page whose detail view is a lazily created grid of TDetail. The grid is created on
 * the first call to DataModelSource or Refresh and placed in the tab. Refresh hands the current
 * Master to the grid and then calls the subclass's DoRefresh, passing true for the columns flag
 * only on the call that created the grid.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace ObmeLor.Wpf
{
    public abstract class MasterDetailGridPage<TMaster, TGrid, TDetail> : MasterDetailPage<TMaster>
        where TGrid : DynamicGrid<TDetail>, IDataModelSource, IMasterDetailControl<TMaster, TDetail>, new()
        where TDetail : BaseObject, new()
    {

        public TGrid? Grid { get; set; }

        public MasterDetailGridPage(DynamicTabItem tab) : base(tab)
        {
        }

        /// <summary>
        /// Returns null until the grid exists. After that it returns the grid's selected rows,
        /// keyed by the entity name of TDetail.
        /// </summary>
        public override Dictionary<string, object[]>? Selected()
        {
            if (Grid == null)
                return null;
            return new Dictionary<string, object[]> {
                { CoreUtils.EntityName(typeof(TDetail)), Grid.SelectedRows }
            };
        }

        protected abstract void DoRefresh(TGrid grid, bool columns);

        public override IDataModelSource DataModelSource()
        {
            return CheckGrid();
        }

        /// <summary>
        /// Creates the grid on demand and installs it as the tab content once; later calls return
        /// the same instance.
        /// </summary>
        private IDataModelSource CheckGrid()
        {
            if (Grid == null)
            {
                Grid = new TGrid();
                Tab.Content = Grid;
            }
            return Grid;
        }

        protected override IDataModelSource Refresh()
        {
            // Read before CheckGrid runs, because CheckGrid makes Grid non-null. On the first
            // Refresh this gives created = true, so DoRefresh is told to set up columns; later
            // refreshes pass false.
            var created = Grid == null;
            var grid = CheckGrid();
            Grid.Master = Master;
            DoRefresh(Grid, created);
            return grid;
        }
    }
}
