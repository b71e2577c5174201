/*
 * Hosts three linked grids: kits, plus the products and labour of the selected kit. Picking
 * exactly one kit passes it to both detail grids and refreshes them, and any other selection
 * clears their kit. For the panel interface it reports the selected kit rows under the kit entity
 * name. It also builds a data model filtered to the selected kit IDs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;

using ObmeLor.Clients;    
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

using Selnoto.Classes;
using Syncfusion.XlsIO;
using ObmeLor.Logging;

namespace PrivaTor
{
    public partial class KitPanel : UserControl, IPanel<Kit>
    {
        public KitPanel()
        {
            InitializeComponent();

            Kits.OnSelectItem += Kits_OnSelectItem;
        }

        #region IPanel Interface

        public bool IsReady { get; set; }

        public event DataModelUpdateEvent? OnUpdateDataModel;
        
        public Dictionary<string, object[]> Selected()
        {
            return new ()
            {
                { CoreUtils.EntityName<Kit>(), Kits.SelectedRows } 
            };
        }

        public void CreateToolbarButtons(IPanelHost host)
        {
            PrivaTor.QuoteSetupActions.Standard(host);
        }

        public string SectionName => "Kits";

        public DataModel DataModel(Selection selection)
        {
            // IDs come from the rows picked by the selection argument, so the model covers just
            // those kits.
            var ids = Kits.ExtractValues(x => x.ID, selection).ToArray();
            return new BaseDataModel<Kit>(
                Filter<Kit>.Where(x => x.ID).InList(ids),
                null,
                null);
        }
        
        public void Refresh()
        {
            // Labour also reloads when the kit selection changes.
            Kits.Refresh();
            Products.Refresh();
            Labour.Refresh();
        }
        
        public void Setup()
        {
            // The detail grids start with no kit, so they are not tied to any kit before the user
            // picks one.
            Products.Kit = null;
            Labour.Kit = null;
            Kits.Refresh(true, false);
            Products.Refresh(true, false);
            Labour.Refresh(true, false);
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }

        public void Heartbeat(TimeSpan time)
        {
        }

        private void Kits_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // Zero or several selected rows give null, so both detail grids drop their kit before
            // refreshing.
            var kit = Kits.SelectedRows.Length == 1 ? Kits.SelectedRows.SingleOrDefault()?.ToObject<Kit>() : null;
            Products.Kit = kit;
            Products.Refresh();

            Labour.Kit = kit;
            Labour.Refresh();
        }
        #endregion
    }
}
