/*
 * Hosts a grid of detail records for a Job master on a dynamic tab. Refreshing forwards the
 * columns flag and always passes true as the grid's second refresh argument.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor;

public class JobDetailGrid<TGrid, TDetail> : MasterDetailGridPage<Job, TGrid, TDetail> 
    where TGrid: DynamicGrid<TDetail>, IDataModelSource, IMasterDetailControl<Job, TDetail>, new() 
    where TDetail: BaseObject, new()
{
    public JobDetailGrid(DynamicTabItem tab) : base(tab)
    {
    }

    protected override void DoRefresh(TGrid grid, bool columns)
    {
        grid.Refresh(columns, true);
    }
}
