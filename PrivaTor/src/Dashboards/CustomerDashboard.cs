/*
 * Shows customers' code, name and email in a dashboard grid widget. Setup adds the row menu
 * column, keys saved layouts by class name, then runs the first full refresh; the parameterless
 * Refresh reloads data afterwards. Shutdown has nothing to release, since this class subscribes to
 * no events.
 */
using System.Windows;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Selnoto.Classes;
using ObmeLor.Clients;  
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Scripting; 
using PRS.Shared; 
using PrivaTor.Configuration;
using PrivaTor.WidgetGroups;
using System.ComponentModel;
using System.Linq.Expressions;
using System.ComponentModel;

namespace PrivaTor.Dashboards;

/// <summary>
/// Lists customers with a Refresh-only row menu.
/// </summary>
public class CustomerDashboard : DynamicDataGrid<Selnoto.Classes.Customer>, IDashboardWidget<Maintanence, CustomerDashboardProperties>
{
    public void Setup()
    {
        // The menu column is added before the first refresh so that each row is built with its
        // menu cell.
        ActionColumns.Add(new DynamicMenuColumn(CreateMenu, GetStatus));

        // Using the class name keeps this widget's saved column layout apart from other customer
        // grids.
        ColumnsTag = this.GetType().Name;

        Refresh(true, true); 
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // Drops every option the base call enabled, so only column selection and row filtering
        // remain.
        options.Clear();
        options.SelectColumns = true;
        options.FilterRows = true; 
    }

    void CreateMenu(DynamicMenuColumn menu, CoreRow row)
    {
        var refreshicon = PRS.Shared.Lucide.refresh_cw;
        // Reloads only the data; the column layout stays as it is.
        menu.AddItem("Refresh ", refreshicon, (row) =>
        {
            Refresh(); 
        });
    }
    private DynamicMenuStatus GetStatus(CoreRow row)
    {
        // Every row gets the same status, whatever its data.
        return DynamicMenuStatus.Normal;
    } 

    public void Shutdown(CancelEventArgs cancel)
    {
          
    }

    public void Refresh()
    {
        Refresh(false, true);
    }

    public override DynamicGridColumns GenerateColumns()
    {
        var columns = new DynamicGridColumns<Customer>();
        columns.Add(x => x.Code);
        columns.Add(x => x.Name);
        columns.Add(x => x.Email); 
        return columns;
    }

    public CustomerDashboardProperties Properties { get; set; }
    public event LoadSettings<CustomerDashboardProperties> LoadSettings;
    public event SaveSettings<CustomerDashboardProperties> SaveSettings;
}
