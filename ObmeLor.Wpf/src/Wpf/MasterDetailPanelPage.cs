/*
 * Implements a detail page whose tab content is a panel loaded on first use. CheckPanel creates
 * the panel through PanelUtils.LoadPanel, forwards its data model updates and places it in the
 * tab, and on every call hands it the current Master. Refresh, DataModelSource and
 * CreateToolbarButtons therefore load the panel, while Selected, Heartbeat and Shutdown do nothing
 * until it exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace ObmeLor.Wpf;

public abstract class MasterDetailPanelPage<TMaster, TPanel> : MasterDetailPage<TMaster>, IMasterDetailPanelPage
    where TPanel : class, IBasePanel, IMasterDetailControl<TMaster>, new()
{
    protected abstract void DoRefresh(TPanel panel);

    protected MasterDetailPanelPage(DynamicTabItem tab) : base(tab)
    {
    }

    public TPanel? Panel { get; set; }

    IBasePanel? IMasterDetailPanelPage.Panel => Panel;

    public override Dictionary<string, object[]> Selected()
    {
        return Panel?.Selected();
    }

    public override IDataModelSource DataModelSource()
    {
        return CheckPanel();
    }

    private TPanel CheckPanel()
    {
        if (Panel is null)
        {
            Panel = PanelUtils.LoadPanel<TPanel>();
            Panel.OnUpdateDataModel += UpdateDataModel;
            Tab.Content = Panel;
        }

        Panel.Master = Master;
        return Panel;
    }

    protected override IDataModelSource Refresh()
    {
        CheckPanel();
        // DoRefresh runs after Master is assigned, so subclasses see the current master row.
        DoRefresh(Panel);
        return Panel;
    }

    public override void CreateToolbarButtons(IPanelHost host)
    {
        CheckPanel().CreateToolbarButtons(host);
    }

    public override void Heartbeat(TimeSpan time)
    {
        Panel?.Heartbeat(time);
    }

    public override void Shutdown(CancelEventArgs cancel)
    {
        Panel?.Shutdown(cancel);
    }
}
