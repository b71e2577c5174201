/*
 * Panel for GPSTracker records, built around a single tracker grid. The constructor creates that
 * grid stretched to fill the control, enables multi-select, record counts, row filtering and
 * column selection, then adds it as the child. Selection, refresh and data-model requests are
 * answered from that grid. The toolbar gets the tracker-type and geo-tracker settings actions,
 * while Setup, Shutdown and Heartbeat do nothing.
 */
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for GPSTrackers.xaml
    /// </summary>
    public partial class GPSTrackers : UserControl, IPanel<GPSTracker>
    {

        private readonly GPSTrackerGrid Trackers;

        public GPSTrackers()
        {
            InitializeComponent();

            Trackers = new GPSTrackerGrid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(0)
            };
            // Reconfigure is passed a callback that sets these flags on the grid's options.
            Trackers.Reconfigure(options =>
            {
                options.RecordCount = true;
                options.FilterRows = true;
                options.MultiSelect = true;
                options.SelectColumns = true;
            });
            AddChild(Trackers);
        }



        public bool IsReady { get; set; }

        public event DataModelUpdateEvent OnUpdateDataModel;

        /// <summary>
        /// The result has one entry, keyed by the GPSTracker entity name, whose value is the grid's
        /// currently selected rows.
        /// </summary>
        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>()
            {
                { CoreUtils.EntityName(typeof(GPSTracker)), Trackers.SelectedRows }
            };
        }

        public void Setup()
        {
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }



        public void CreateToolbarButtons(IPanelHost host)
        {
            EquipmentSetupActions.TrackerTypes(host);
            EquipmentSetupActions.GeoTrackerSettings(host);
        }

        public void Refresh()
        {
            Trackers.Refresh(true, true);
        }

        public string SectionName => "GPS Trackers";

        public DataModel DataModel(Selection selection)
        {

            // IDs are pulled from the grid rows picked out by selection. The returned model then
            // filters GPSTracker records to exactly that ID list.
            var trackers = Trackers.ExtractValues(x => x.ID, selection).ToArray();
            return new BaseDataModel<GPSTracker>(FilterBuilder.InList(Filter<GPSTracker>
                .Where(x => x.ID), trackers));
        }

        public void Heartbeat(TimeSpan time) {}

        public Type DataType()
        {
            return typeof(GPSTracker);
        }
    }
}
