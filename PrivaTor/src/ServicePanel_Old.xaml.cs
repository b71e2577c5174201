/*
 * Service screen that shows a job register beside tabbed job detail pages, and keeps the layout
 * and current job in per-user settings. Setup loads those settings, hooks the grid events and
 * starts a 100 ms timer. Choosing a job or switching tabs only records a time; the timer reloads
 * the selected tab with the chosen job once 500 ms pass without another choice. While the grid
 * refreshes, a flag makes selection events do nothing, so the saved job can be selected again
 * afterwards without being overwritten.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public partial class ServicePanel_Old : System.Windows.Controls.UserControl, IPanel<Job>
    {
        /// <summary>
        /// Pages are matched to tabs by their Tab, not by position, so this order does not need to
        /// follow the tab order.
        /// </summary>
        private readonly List<IMasterDetailPage<Job>> Pages;
        private DispatcherTimer? timer = null;
        /// <summary>
        /// Assigned only in Setup, which must run before the grid and split-panel handlers that
        /// read it.
        /// </summary>
        private ServiceScreenSettings settings;
        /// <summary>
        /// Stays null until the timer first sees a tab change with a page that returns a source.
        /// </summary>
        private IDataModelSource? modelsource = null;
        private bool _serviceGridRefreshing;

        private IMasterDetailPage<Job>? SelectedPage
        {
            get { return Pages.FirstOrDefault(x => x.Tab == JobPages.SelectedTab); }
        }

        /// <summary>
        /// Starts at -1 so the first tick that reloads always counts as a tab change and publishes
        /// the page's data model.
        /// </summary>
        private int CurrentPage = -1;
        /// <summary>
        /// MaxValue means nothing is waiting to load. MinValue forces a load on the next tick. Now
        /// starts the 500 ms wait.
        /// </summary>
        private DateTime lastselection = DateTime.MaxValue;

        public ServicePanel_Old()
        {
            InitializeComponent();
            Pages = new List<IMasterDetailPage<Job>>
            {
                new JobDetailPanel<JobDetails>(Details),
                new JobDetailPanel<JobPickingListPanel>(Requisitions),
                new JobDetailPanel<InvoicePanel>(Invoices),
                new JobDetailGrid<JobFormGrid, JobForm>(Forms),
                new JobDetailGrid<JobOrderGrid, ConsolidatedPurchaseOrderItem>(Orders),
                new JobDetailGrid<JobAssignmentGrid, Assignment>(Assignments)
            };
        }

        public bool IsReady { get; set; }

        public string SectionName => "Service";

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public void CreateToolbarButtons(IPanelHost host)
        {
            return;
        }

        public DataModel DataModel(Selection selection)
        {
            if (modelsource == null)
            {
                var row = ServiceGrid.SelectedRows.FirstOrDefault();
                // With no row selected, the filter uses CoreUtils.FullGuid instead of a job ID.
                var guid = row?.Get<Job, Guid>(x => x.ID) ?? CoreUtils.FullGuid;
                return new JobDetailsDataModel(Filter<Job>.Where(x => x.ID).IsEqualTo(guid));
            }

            return modelsource.DataModel(selection);
        }

        public void Heartbeat(TimeSpan time)
        {
        }

        public void Setup()
        {
            settings = new UserConfiguration<ServiceScreenSettings>().Load();
            SplitPanel.View = settings.ViewType switch
            {
                ScreenViewType.Register => DynamicSplitPanelView.Master,
                ScreenViewType.Details => DynamicSplitPanelView.Detail,
                _ => DynamicSplitPanelView.Combined
            };

            SplitPanel.AnchorWidth = settings.AnchorWidth;
            ServiceGrid.OnSelectItem += ServiceGrid_OnSelectItem;
            ServiceGrid.BeforeRefresh += ServiceGrid_BeforeRefresh;
            ServiceGrid.AfterRefresh += ServiceGrid_AfterRefresh;

            Orders.Visibility = Visibility.Visible;
            Requisitions.Visibility = Visibility.Visible;
            Assignments.Visibility = Visibility.Visible;
            Forms.Visibility = Security.CanView<JobForm>() ? Visibility.Visible : Visibility.Collapsed;
            Invoices.Visibility = Security.CanView<Invoice>() ? Visibility.Visible : Visibility.Collapsed;

            ServiceGrid.Refresh(true, false);

            // The Register view asks for its own column set through the tag "Register"; the other
            // views use the empty tag.
            ServiceGrid.ColumnsTag = settings.ViewType == ScreenViewType.Register ? settings.ViewType.ToString() : "";
            ServiceGrid.Refresh(true, false);

            // Ticks every 100 ms, so a reload runs within about 100 ms after the 500 ms wait ends.
            timer = new DispatcherTimer();
            timer.Tick += Timer_Tick;
            timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            timer.IsEnabled = true;
        }

        public void Refresh()
        {
            ServiceGrid.Refresh(false, true);
            // Loads the selected page again on the next tick, without the 500 ms wait.
            lastselection = DateTime.MinValue;
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            // Example: a job picked at t=0 fails the ticks at 100–500 ms and loads on the first
            // tick after 500 ms; each new pick in between moves t again.
            if (lastselection < DateTime.Now.AddMilliseconds(-500) && !_serviceGridRefreshing)
            {
                lastselection = DateTime.MaxValue;

                // With no row selected, an empty Job is passed, so the page still refreshes.
                var job = ServiceGrid.SelectedRows.FirstOrDefault()?.ToObject<Job>() ?? new Job();

                var source = SelectedPage?.Refresh(job);
                // The model source changes only when the tab changes; reloading the same tab for a
                // new job keeps the earlier source.
                if (JobPages.SelectedIndex != CurrentPage)
                {
                    if (source != null)
                    {
                        modelsource = source;
                        OnUpdateDataModel?.Invoke(source.SectionName, source.DataModel(Selection.All));
                    }

                    CurrentPage = JobPages.SelectedIndex;
                }
            }
        }

        private void ServiceGrid_BeforeRefresh(object? sender, BeforeRefreshEventArgs args)
        {
            _serviceGridRefreshing = true;
        }

        private void ServiceGrid_AfterRefresh(object? sender, AfterRefreshEventArgs args)
        {
            // keep the current job selected if we refresh the grid data
            if (settings.CurrentJob == Guid.Empty)
            {
                // Clears whatever the new data would otherwise leave selected.
                ServiceGrid.SelectedRows = Array.Empty<CoreRow>();
            }
            else
            {
                // Chooses again every row whose ID matches the saved job; none if it is no longer
                // in the data.
                ServiceGrid.SelectedRows =
                    ServiceGrid.Data.Rows
                        .Where(x => x.Get<Job, Guid>(x => x.ID) == settings.CurrentJob)
                        .ToArray();
            }

            _serviceGridRefreshing = false;
        }

        private void ServiceGrid_OnSelectItem(object? sender, DynamicGridSelectionEventArgs e)
        {
            if (!_serviceGridRefreshing)
            {
                // Saves the job at once on every choice, but starts only the delayed page load.
                lastselection = DateTime.Now;
                settings.CurrentJob = e.Rows?.FirstOrDefault()?.Get<Job, Guid>(x => x.ID) ?? Guid.Empty;
                new UserConfiguration<ServiceScreenSettings>().Save(settings);
            }
        }

        private void JobPages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors nested inside the tabs, so only the tab
            // control's own changes count.
            if (e.Source == JobPages)
            {
                lastselection = DateTime.MinValue;
            }
        }

        private void SplitPanel_OnChanged(object sender, DynamicSplitPanelSettings e)
        {
            settings.ViewType = SplitPanel.View switch
            {
                DynamicSplitPanelView.Master => ScreenViewType.Register,
                DynamicSplitPanelView.Detail => ScreenViewType.Details,
                _ => ScreenViewType.Combined
            };

            settings.AnchorWidth = SplitPanel.AnchorWidth;
            new UserConfiguration<ServiceScreenSettings>().Save(settings);
            var tag = settings.ViewType == ScreenViewType.Register ? settings.ViewType.ToString() : "";
            // Refreshes the grid only when the column set really changes, not on every resize of
            // the split panel.
            if (ServiceGrid.ColumnsTag != tag)
            {
                ServiceGrid.ColumnsTag = tag;
                ServiceGrid.Refresh(true, true);
            }
        }

        public Dictionary<string, object[]> Selected()
        {
            // Without a page's own selection, this returns the selected job rows under the Job
            // entity name.
            return SelectedPage?.Selected() ?? new Dictionary<string, object[]>
            {
                { typeof(Job).EntityName(), ServiceGrid.SelectedRows }
            };
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }
    }
}
