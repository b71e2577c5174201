/*
 * Lists Employee records in a HumanResources dashboard with Code, ID, Name and Email columns, and
 * turns on column selection and row filtering. Setup attaches a menu column whose GetStatus
 * returns Normal for every row and whose CreateMenu adds nothing, then loads once with
 * Refresh(true, false). The public Refresh reloads with (false, true). Shutdown does nothing,
 * since Setup subscribes to no events.
 */
using System.Linq.Expressions;
using System.ComponentModel;
using System.Windows;
using Selnoto.Classes;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.Logging;
using ObmeLor.Clients;
using ObmeLor.Configuration;

using ObmeLor.Core;
using ObmeLor.Scripting;
using Motorola.Snapi;
using PRS.Shared;

namespace PrivaTor.Dashboards
{
    public class EmployeeDashboard : DynamicDataGrid<Selnoto.Classes.Employee>, IDashboardWidget<WidgetGroups.HumanResources, EmployeeDashboardProperties>
    {                                                   
        
        public void Setup()
        {
            ActionColumns.Add(new DynamicMenuColumn(CreateMenu, GetStatus));
            ColumnsTag = this.GetType().Name;
            Refresh(true, false);
        }
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.Clear();
            options.SelectColumns = true;
            // Unlike the assignment grid, RecordCount is not turned on here.
            options.FilterRows = true;
        } 

        private DynamicMenuStatus GetStatus(CoreRow row)
        {
            return DynamicMenuStatus.Normal;
        }

        /// <summary>
        /// No items are added, so no row's menu has any actions.
        /// </summary>
        void CreateMenu(DynamicMenuColumn menu, CoreRow row)
        {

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
            var columns = new DynamicGridColumns<Selnoto.Classes.Employee>();
            columns.Add(x => x.Code);
            columns.Add(x => x.ID);
            columns.Add(x => x.Name); 
            columns.Add(x => x.Email);
            return columns;
        }

        public EmployeeDashboardProperties Properties { get; set; }
        public event LoadSettings<EmployeeDashboardProperties> LoadSettings;
        public event SaveSettings<EmployeeDashboardProperties> SaveSettings;
    }
}
