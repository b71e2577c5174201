/*
 * Defines tab pages that pair a Quote master with detail content, one hosting a dynamic grid and
 * one a panel. Each page only overrides its refresh hook and forwards it to the hosted control.
 */
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Selnoto.Classes;
using ObmeLor.Database;
using ObmeLor.Core;

namespace PrivaTor
{
    public class QuoteCostSheetsPanel
    {
        public QuoteCostSheetsPanel()
        {
        }
    }

    /// <summary>
    /// The constraints let the base page create the grid and bind it to a Quote as the master of
    /// TDetail rows.
    /// </summary>
    public class QuoteDetailGrid<TGrid, TDetail> : MasterDetailGridPage<Quote, TGrid, TDetail> 
        where TGrid : DynamicGrid<TDetail>, IDataModelSource, IMasterDetailControl<Quote, TDetail>, new()
        where TDetail : BaseObject, new()
    {
        public QuoteDetailGrid(DynamicTabItem tab) : base(tab)
        {
        }

        protected override void DoRefresh(TGrid grid, bool columns)
        {
            // Each refresh reloads data, and rebuilds columns only when asked to.
            grid.Refresh(columns, true);
        }
    }

    public class QuoteDetailPanel<T> : MasterDetailPanelPage<Quote, T> where T : class, IBasePanel, IMasterDetailControl<Quote>, new()
    {
        public QuoteDetailPanel(DynamicTabItem tab) : base(tab)
        {
        }

        protected override void DoRefresh(T panel)
        {
            // Panels take no column flag, so every refresh is a plain reload.
            panel.Refresh();
        }
    }
}
