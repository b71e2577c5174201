/*
 * A master-detail panel pairing the CostSheets grid with the Kits grid. Selecting exactly one cost
 * sheet hands that sheet to Kits and refreshes it, so the kit lines follow the selection. Setup
 * clears the kit grid's sheet before the first loads, and Refresh reloads both grids.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for CostSheetPanel.xaml
    /// </summary>
    public partial class CostSheetPanel: UserControl, IPanel<CostSheet>
    {

        public CostSheetPanel()
        {
            InitializeComponent();
            CostSheets.OnSelectItem += CostSheets_OnSelectItem;
        }
        
        public bool IsReady { get; set; }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>
            {
                { CoreUtils.EntityName(typeof(CostSheet)), CostSheets.SelectedRows }
            };
        }

        public void CreateToolbarButtons(IPanelHost host)
        {
        }

        public string SectionName => "Cost Sheets";
        public DataModel DataModel(Selection selection)
        {
            // The data model covers the cost sheets whose IDs the grid extracts for the given
            // selection.
            var ids = CostSheets.ExtractValues(x => x.ID, selection).ToArray();
            return new CostSheetDataModel(Filter<CostSheet>.Where(x => x.ID).InList(ids));
        }

        public void Refresh()
        {
            CostSheets.Refresh();
            Kits.Refresh();
        }
        
        public void Setup()
        {
            // Cleared first so the first Kits load uses its no-sheet filter rather than a leftover
            // sheet.
            Kits.CostSheet = null;
            CostSheets.Refresh(true, false);
            Kits.Refresh(true, false);
        }
        
        public void Shutdown(CancelEventArgs cancel)
        {
        }

        public void Heartbeat(System.TimeSpan time)
        {
        }

        private void CostSheets_OnSelectItem(object? sender, DynamicGridSelectionEventArgs e)
        {
            // Zero or several selected rows give null, leaving Kits with no sheet and so no lines.
            var row = CostSheets.SelectedRows.Length == 1 ? CostSheets.SelectedRows.SingleOrDefault() : null;
            Kits.CostSheet = row?.ToObject<CostSheet>();
            Kits.Refresh();
        }
    }
    
}
