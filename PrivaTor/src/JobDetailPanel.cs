/*
 * Hosts a detail panel for a Job master on a dynamic tab, and refreshes it by calling the panel's
 * parameterless Refresh.
 */
using Selnoto.Classes;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor;

public class JobDetailPanel<TDetail> : MasterDetailPanelPage<Job, TDetail> 
    where TDetail: class, IBasePanel, IMasterDetailControl<Job>, new()
{
    public JobDetailPanel(DynamicTabItem tab) : base(tab)
    {
    }

    protected override void DoRefresh(TDetail panel)
    {
        panel.Refresh();
    }
}
