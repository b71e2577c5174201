/*
 * Hosts the ready-to-go grid as a panel. Global settings are loaded once at construction, and
 * their page size is pushed into the grid each time it reconfigures. Setup reconfigures before
 * refreshing, so the first load already uses that page size. A setup action edits and saves the
 * settings, then reconfigures and refreshes. The search box and clear button set the grid's Search
 * text and refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Selnoto.Classes;
using ObmeLor.Wpf;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Configuration;
using PRS.Shared;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for ReadyToGoPanel.xaml
    /// </summary>
    public partial class ReadyToGoPanel : UserControl, IPanel<DeliveryItem>
    {

        private ReadyToGoGlobalSettings _globalSettings = new ReadyToGoGlobalSettings();
        
        public ReadyToGoPanel()
        {
            // Replaces the default instance with the saved settings before InitializeComponent
            // creates the grid.
            _globalSettings = new GlobalConfiguration<ReadyToGoGlobalSettings>().Load();
            
            InitializeComponent();
        }

        public bool IsReady { get; set; }

        public event DataModelUpdateEvent OnUpdateDataModel;

        public Dictionary<string, object[]> Selected()
        {
            // Reports no selection to the host.
            return new Dictionary<string, object[]>();
        }

        public void Setup()
        {
            Items.Reconfigure();
            Items.Refresh(true);
        }

        private void Items_OnReconfigure(DynamicGridOptions options)
        {
            // Reads the page size at every reconfigure, so changed settings take effect after
            // Items.Reconfigure.
            options.PageSize = _globalSettings.PageSize;
        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
            Items.Shutdown();
        }

        public void CreateToolbarButtons(IPanelHost host)
        {
            host.CreateSetupAction(new PanelAction
            {
                Caption = "Delivered On Site Settings",
                ImageSource = Lucide.boxes,
                OnExecute = (obj) =>
                {
                    var grid = new DynamicItemsListGrid<ReadyToGoGlobalSettings>();
                    // Saves only when the edit dialog is confirmed. Reconfigure is needed because
                    // the page size is applied only there.
                    if (grid.EditItems(new[] { _globalSettings }))
                    {
                        new GlobalConfiguration<ReadyToGoGlobalSettings>().Save(_globalSettings);
                        Items.Reconfigure();
                        Refresh();
                    }
                    ;
                }
            });
        }

        public void Refresh()
        {
            Items.Refresh();
        }

        public string SectionName => "Ready To Go";

        public DataModel DataModel(Selection selection)
        {
            // Builds the same ID-list data model as the grid, from the grid's selection.
            var ids = Items.ExtractValues(x => x.ID, selection).ToArray();
            
            return new DeliveryItemDataModel(Filter<DeliveryItem>.Where(x => x.ID).InList(ids));
        }

        public void Heartbeat(TimeSpan time)
        {
            
        }

        public Type DataType() => typeof(DeliveryItem);

        private void SearchBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Enter applies the typed text, so the grid is not reloaded on every keystroke.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                Items.Search = SearchBox.Text;
                Items.Refresh();
            }
        }

        private void ClearSearchButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty Search makes Reload drop the text filter on this refresh.
            Items.Search = "";
            Items.Refresh();
        }
    }
}
