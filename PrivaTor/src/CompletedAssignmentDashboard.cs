/*
 * Shows a Human Resources dashboard widget that lists assignments which have a completion time but
 * no processing time. Setup adds a per-row menu column, stores the saved column layout under the
 * class name and does the first load. Each reload adds the completed-but-unprocessed filter to the
 * criteria before the base query runs. Each row is then coloured by how long ago its assignment
 * was completed. The element class ties the widget to its group and to a properties class that has
 * no members.
 */
using System;

using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;

namespace PrivaTor
{
    public class CompletedAssignmentDashboardProperties : IUserConfigurationSettings, IConfigurationSettings, IDashboardProperties
    {
    }
    
    public class CompletedAssignmentDashboardElement : DashboardElement<CompletedAssignmentDashboard,WidgetGroups.HumanResources,CompletedAssignmentDashboardProperties>
    {
    }
    
    /// <summary>
    /// Grid of assignments that are completed but not yet processed, coloured by how long ago they
    /// were completed.
    /// </summary>
    public class CompletedAssignmentDashboard : DynamicDataGrid<Assignment>, IDashboardWidget<WidgetGroups.HumanResources,CompletedAssignmentDashboardProperties>, ISpecificGrid
    {

        public void Setup()
        {
            // The menu column builds each row's items through CreateMenu and gets its display
            // state from GetStatus.
            ActionColumns.Add(new DynamicMenuColumn(CreateMenu, GetStatus));
            
            // Column layout is saved under the class name, separate from other assignment grids.
            ColumnsTag = GetType().Name;
            // The first load in Setup uses the flags (true, false), while the later parameterless
            // Refresh uses (false, true).
            Refresh(true, false);
        }

        /// <summary>
        /// The options are cleared so the grid offers column selection only, with no add, edit or
        /// delete.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            // The base runs first so that Clear wipes every option it set before column selection
            // is turned back on.
            base.DoReconfigure(options);
            options.Clear();
            options.SelectColumns = true;
        }

        private DynamicMenuStatus GetStatus(CoreRow row)
        {
            return DynamicMenuStatus.Hidden;
        }

        private void CreateMenu(DynamicMenuColumn menu, CoreRow row)
        {
            menu.AddItem("View Forms",null, ViewFormsClick);
            menu.AddItem("Open Job", null, OpenJobClick);
            menu.AddSeparator();
            menu.AddItem("Create Quote", null, CreateQuoteClick);
            menu.AddSeparator();
            menu.AddItem("Mark as Processed", null, MarkAsProcessedClick);
        }
        
        private void ViewFormsClick(CoreRow obj)
        {
            
        }
        
        private void OpenJobClick(CoreRow obj)
        {
            
        }
        
        private void CreateQuoteClick(CoreRow obj)
        {
            
        }
        
        private void MarkAsProcessedClick(CoreRow obj)
        {
            
        }

        
        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
            
        }
        public void Refresh()
        {
            // Later refreshes pass (false, true), unlike the (true, false) used for the first load
            // in Setup.
            Refresh(false, true);
        }
        
        protected override void Reload(Filters<Assignment> criteria, Columns<Assignment> columns, 
            ref SortOrder<Assignment> sort, 
            System.Threading.CancellationToken token,
            Action<CoreTable, Exception?> action)
        {
            // Completed must be set (not MinValue) and Processed must still be MinValue.
            criteria.Add(FilterBuilder.IsEqualTo(FilterBuilder.IsNotEqualTo(Filter<Assignment>.Where(x => x.Completed),
                DateTime.MinValue).And(x => x.Processed),DateTime.MinValue));
            // The added filter travels in criteria, so the base query applies it together with
            // whatever criteria the grid already carries.
            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override DynamicGridStyle GetRowStyle(CoreRow row, DynamicGridStyle style)
        {
            // Only the background of the base style is replaced, so all other styling from the
            // base is kept.
            var baseStyle = base.GetRowStyle(row, style);
            // Holds the completion time, not the processing time.
            var processed = row.Get((Assignment c) => c.Completed);

            // Completed more than two days ago, light red
            if (processed < DateTime.Today.AddDays(-2)) 
            {
                // Both thresholds are midnights, not exact spans of time. Let T be midnight today.
                // A completion two days before T at 09:00 is not earlier than T minus two days, so
                // it gets Wheat. One three days before T gets LightSalmon. Anything from T onward
                // gets LightGreen.
                baseStyle.Background = new SolidColorBrush(Colors.LightSalmon);
            }
            else if (processed < DateTime.Today)
            {
                baseStyle.Background = new SolidColorBrush(Colors.Wheat);
            }
            else
            {
                baseStyle.Background = new SolidColorBrush(Colors.LightGreen);
            }

            return baseStyle;
        }
        
        #region ICorePanel

        public CompletedAssignmentDashboardProperties Properties { get; set; }
        public event LoadSettings<CompletedAssignmentDashboardProperties> LoadSettings;
        public event SaveSettings<CompletedAssignmentDashboardProperties> SaveSettings;
        #endregion
    }
}
