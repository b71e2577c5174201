/*
 * Hosts a TDashboard as a standalone panel: it creates the dashboard, loads its properties from
 * per-user configuration, and builds a framed view with a header row above the dashboard body.
 * Header items come from IHeaderDashboard dashboards and are rebuilt whenever the header changes.
 * Most ICorePanel members simply forward to the dashboard. On Shutdown the dashboard decides
 * whether to cancel, and the properties are saved back to user configuration only when it does
 * not.
 */
using System;
using ObmeLor.Core;
using ObmeLor.Wpf;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Collections.Generic;
using ObmeLor.Configuration;
using ObmeLor.WPF;
using Colors = System.Windows.Media.Colors;

namespace PrivaTor
{
    public class DashboardContainerPanel<TDashboard, TGroup, TProperties> : UserControl, ICorePanel
        where TDashboard : IDashboardWidget<TGroup, TProperties>, IBasePanel, new()
        where TGroup : DashboardWidgetGroup
        where TProperties : IUserConfigurationSettings, IDashboardProperties, new()
    {
        public TDashboard Dashboard { get; set; }

        public DashboardContainerPanel()
        {
            Dashboard = new TDashboard();
            var configurationWrapper = new UserConfiguration<TProperties>("");
            // Properties are loaded before any UI is built and before the host calls Setup, so the
            // dashboard always sees its stored settings.
            Dashboard.Properties = configurationWrapper.Load(true);

            // Both header rows are created before the header is built and before RefreshHeader
            // runs, which uses them.
            HeaderItemsRight = new StackPanel() { Margin = new System.Windows.Thickness(5), Orientation = System.Windows.Controls.Orientation.Horizontal };
            HeaderItemsLeft = new StackPanel() { Margin = new System.Windows.Thickness(5), Orientation = System.Windows.Controls.Orientation.Horizontal };
            DockPanel.SetDock(HeaderItemsRight, Dock.Right);
            DockPanel.SetDock(HeaderItemsLeft, Dock.Left);

            var header = new Border()
            {
                BorderBrush = new SolidColorBrush(Colors.Gray),
                Background = new SolidColorBrush(Colors.WhiteSmoke),
                BorderThickness = new(0.75),
                CornerRadius = new (5,5,0,0),
                Child = new DockPanel()
                {
                    Background = new SolidColorBrush(Colors.Transparent),
                    Children =
                    {
                        HeaderItemsRight,
                        HeaderItemsLeft
                    }
                }
            };
            var body = new ContentControl() { Margin = new System.Windows.Thickness(0,2,0,0), Content = Dashboard };
            // Row 0 sizes to the header and row 1 takes all remaining height, so the dashboard
            // body stretches while the header stays compact.
            Grid.SetRow(header, 0);
            Grid.SetRow(body, 1);

            var content = new Border
            {
                BorderBrush = new SolidColorBrush(Colors.Gray),
                BorderThickness = new(0.0),
                Child = new Grid()
                {
                    RowDefinitions =
                    {
                        new RowDefinition() { Height = System.Windows.GridLength.Auto },
                        new RowDefinition() { Height = new System.Windows.GridLength(1,System.Windows.GridUnitType.Star) },
                    },
                    Children =
                    {
                        header,
                        body
                    }
                }
            };
            Content = content; 
            
            if (Dashboard is IHeaderDashboard headerDashboard)
            {
                RefreshHeader(headerDashboard.Header);
                headerDashboard.Header.HeaderChanged += Header_HeaderChanged;
            }
        }
        
        StackPanel HeaderItemsRight;
        StackPanel HeaderItemsLeft;
        
        /// <summary>
        /// Empties both header rows, then refills them from the header's current left and right
        /// elements, so each HeaderChanged gives the full current set once.
        /// </summary>
        private void RefreshHeader(DashboardHeader header)
        {
            if(HeaderItemsLeft.Children.Count > 0)
                HeaderItemsLeft.Children.Clear();
            if(HeaderItemsRight.Children.Count > 0)
                HeaderItemsRight.Children.Clear();

            foreach(var item in header.GetLeftElements())
            {
                HeaderItemsLeft.Children.Add(item);
            }

            foreach (var item in header.GetRightElements())
            {
                HeaderItemsRight.Children.Add(item);
            }
        }

        private void Header_HeaderChanged(DashboardHeader header)
        {
            RefreshHeader(header);
        }

        #region ICorePanel

        public bool IsReady
        {
            get => Dashboard.IsReady;
            set => Dashboard.IsReady = true;
        }

        public string SectionName => Dashboard.SectionName;


        /// <summary>
        /// Handlers are attached directly to the dashboard's event, so subscribers hear the
        /// dashboard's own updates with no relay in between.
        /// </summary>
        public event DataModelUpdateEvent OnUpdateDataModel
        {
            add => Dashboard.OnUpdateDataModel += value;
            remove => Dashboard.OnUpdateDataModel -= value;
        }

        public void CreateToolbarButtons(IPanelHost host) => Dashboard.CreateToolbarButtons(host);
        public DataModel DataModel(Selection selection) => Dashboard.DataModel(selection);

        public void Heartbeat(TimeSpan time) => Dashboard.Heartbeat(time);

        public void Refresh() => Dashboard.Refresh();

        public Dictionary<string, object[]> Selected() => Dashboard.Selected();
        public void Setup() => Dashboard.Setup();

        /// <summary>
        /// The dashboard sees the cancel arguments first; a null argument or one left uncancelled
        /// lets the save go ahead, so a cancelled shutdown keeps the stored settings unchanged.
        /// </summary>
        public void Shutdown(CancelEventArgs cancel)
        {
            Dashboard.Shutdown(cancel);
            if (cancel?.Cancel != true)
            {
                new UserConfiguration<TProperties>("").Save(Dashboard.Properties);
            }
        }
        #endregion
    }
}
