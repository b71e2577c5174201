/*
 * Wraps the job-material grid named Summary as a panel for a single Job and forwards almost every
 * panel call to it. The host's master job and stock-release method are passed straight through to
 * Summary. Setup performs the first Summary.Refresh(true), while Refresh and both check-box
 * handlers call Summary.Refresh(false, true). Selected and DataModel describe Summary's rows under
 * the JobMaterial entity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for JobSummaryPanel.xaml
    /// </summary>
    public partial class JobSummaryPanel : UserControl, IMasterDetailControl<Job>, IPanel<JobMaterial>
    {
        public JobSummaryPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Holds no copy of its own, so reading Master after setting it returns whatever Summary
        /// kept.
        /// </summary>
        public Job? Master
        {
            get => Summary.Master;
            set => Summary.Master = value;
        }

        public StockReleaseWriteDownMethod StockRelease
        {
            get => Summary.StockRelease;
            set => Summary.StockRelease = value;
        }
        
        public bool IsReady { get; set; }
        
        public event DataModelUpdateEvent? OnUpdateDataModel;
        public void CreateToolbarButtons(IPanelHost host)
        {
        }

        public string SectionName =>  "Job Summary";
        /// <summary>
        /// The selection argument is ignored, and the model is built from Summary's current
        /// master-detail filter.
        /// </summary>
        public DataModel DataModel(Selection selection)
        {
            return new AutoDataModel<JobMaterial>(Summary.MasterDetailFilter);
        }

        public void Heartbeat(TimeSpan time)
        {
        }

        public void Refresh()
        {
            Summary.Refresh(false, true);
        }
        
        /// <summary>
        /// Keys the selected rows by the JobMaterial entity name, so the host reads them as
        /// JobMaterial data.
        /// </summary>
        public Dictionary<string, object?[]> Selected()
        {
            return new Dictionary<string, object?[]>
            {
                { CoreUtils.EntityName<JobMaterial>(), Summary.SelectedRows }
            };
        }

        public void Setup()
        {
            Summary.Refresh(true);
        }
        
        public void Shutdown(CancelEventArgs cancel)
        {
        }

        private void ReservedStock_OnChecked(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so "== true" treats an unchecked or indeterminate box
            // as false. The flag is set before the refresh so the reload sees the new setting.
            Summary.IncludeReserves = ReservedStock.IsChecked == true;
            Summary.Refresh(false, true);
        }

        private void IssuesCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Works the same way as the reserved-stock box, setting the ShowIssues flag and then
            // refreshing.
            Summary.ShowIssues = IssuesCheckBox.IsChecked == true;
            Summary.Refresh(false, true);
        }
    }
}
