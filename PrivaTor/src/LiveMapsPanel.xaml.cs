/*
 * Shows the live map as a panel with no selection and no toolbar buttons. Refresh is passed to the
 * view model, and any pan or zoom clears the view model's selected site.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Wpf;
using Syncfusion.UI.Xaml.Maps;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for LiveMapsPanel.xaml
    /// </summary>
    public partial class LiveMapsPanel : UserControl, IPanel<GPSTracker>
    {

        public LiveMapsPanel()
        {
            InitializeComponent();
        }

        public bool IsReady { get; set; }

        public void CreateToolbarButtons(IPanelHost host)
        {

        }

        public string SectionName => "Maps";

        public DataModel DataModel(Selection selection)
        {
            // The selection is ignored, and a new model is created on every call.
            return new MapsDataModel();
        }

        public void Heartbeat(TimeSpan time)
        {

        }

        public void Refresh()
        {
            ViewModel.Refresh();
        }

        public Dictionary<string, object[]> Selected()
        {
            // Always empty, so hosts see nothing selected on this panel.
            return new Dictionary<string, object[]>();
        }

        public void Setup()
        {

        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {

        }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        private void Map_OnPanned(object sender, PanEventArgs args)
        {
            // Panning and zooming have the same effect, so any map movement deselects the site.
            ViewModel.SelectedSite = null;
        }

        private void Map_OnZoomed(object sender, ZoomEventArgs args)
        {
            ViewModel.SelectedSite = null;
        }
    }
}
