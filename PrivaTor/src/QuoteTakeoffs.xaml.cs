/*
 * Quote tab that combines three grids: Takeoffs and Designs for the quote, and Items for whichever
 * design is selected in Designs. Setting Master passes the quote to Takeoffs and Designs. Items
 * gets its master only from design selection, through Designs_OnSelectItem. Setup and Refresh
 * drive the grids' reloads. The data model is built from the selected takeoffs.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for QuoteTakeoffs.xaml
    /// </summary>
    public partial class QuoteTakeoffs : UserControl, IMasterDetailControl<Quote>, IDataModelSource, IBasePanel
    {
        public QuoteTakeoffs()
        {
            InitializeComponent();
        }

        private Quote? _master;
        public Quote? Master
        {
            get => _master; 
            set
            {
                // Items is not set here; it follows the design selection instead.
                _master = value;
                Takeoffs.Master = value;
                Designs.Master = value;
            }
        }

        public bool IsReady { get; set; }
        public event DataModelUpdateEvent? OnUpdateDataModel;

        public void CreateToolbarButtons(IPanelHost host)
        {
        }

        public string SectionName => "Quote Takeoffs";

        public DataModel DataModel(Selection selection)
        {
            // Only the Takeoffs selection feeds the model; designs and items are not included.
            var quoteTakeoffs = Takeoffs.ExtractValues(x => x.ID, selection).ToArray();
            
            return new BaseDataModel<QuoteTakeoff>(Filter<QuoteTakeoff>.Where(x => x.ID).InList(quoteTakeoffs));
        }

        public void Heartbeat(TimeSpan time)
        {
        }

        public void Refresh()
        {
            // Items is left out here and reloads when the design selection changes.
            Takeoffs.Refresh(false, true);
            Designs.Refresh(false, true);
        }

        public Dictionary<string, object?[]> Selected()
        {
            return new Dictionary<string, object?[]>();
        }

        public void Setup()
        {
            Takeoffs.Refresh(true, false);
            Designs.Refresh(true, false);
            Items.Refresh(true, false);
        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
        }

        private void Designs_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // With no row selected the master becomes null, so Items matches nothing; with several
            // rows, only the first design is used.
            Items.Master = e.Rows?.FirstOrDefault()?.ToObject<QuoteDesign>();
            Items.Refresh(false, true);
        }
    }
}
