/*
 * Pairs a picking list grid with an item grid for the current job: Master passes straight through
 * to the picking list grid, and selecting a picking list makes its first selected row the master
 * of the item grid and reloads that grid. When the item grid reports a picking list change, the
 * picking list grid is reloaded in turn. Setup loads both grids, while Refresh reloads only the
 * picking lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Selnoto.Classes;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for JobPickingListPanel.xaml
    /// </summary>
    public partial class JobPickingListPanel : UserControl, IPanel<PickingList>, IMasterDetailControl<Job>
    {

        public Job Master
        {
            get => PickingLists.Master;
            set => PickingLists.Master = value;
        }

        public bool IsReady { get; set; }

        public event DataModelUpdateEvent OnUpdateDataModel;

        public JobPickingListPanel()
        {
            InitializeComponent();
        }

        public void CreateToolbarButtons(IPanelHost host)
        {

        }

        public void Setup()
        {
            PickingLists.Refresh(true, false);
            Items.Refresh(true, false);
        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {

        }

        public void Refresh()
        {
            PickingLists.Refresh(false, true);
        }

        public string SectionName
        {
            get { return "Job Picking Lists"; }
        }

        public DataModel DataModel(Selection selection)
        {
            var list = PickingLists.ExtractValues(x => x.ID, selection).ToArray();
            // The model is limited to picking lists whose ID is among those in the selection.
            return new AutoDataModel<PickingList>(new Filter<PickingList>(c => c.ID).InList(list));
        }

        public Dictionary<string, object[]> Selected()
        {
            var Table = CoreUtils.EntityName(typeof(PickingList));
            var Rows = PickingLists.SelectedRows;
            // The selected rows are keyed by the entity name of PickingList, so the result holds
            // one entry even when nothing is selected.
            return new Dictionary<string, object[]>()
            {
                {Table, Rows }
            };
        }

        public void Heartbeat(TimeSpan time)
        {
        }

        private void PickingLists_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // With no row selected, the item grid master becomes null.
            Items.Master = e.Rows?.FirstOrDefault()?.ToObject<PickingList>();
            Items.Refresh(false, true);
        }

        private void Items_OnOnPickingListChanged(object sender, EventArgs e)
        {
            PickingLists.Refresh(false, true);
        }
    }
}
