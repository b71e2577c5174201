/*
 * A master-detail panel for a quote: the Master quote passes straight through to the Contracts
 * grid, and selecting a contract makes the first selected row the master of the Proposals grid.
 * Contract settings are loaded from global configuration at construction, edited through a setup
 * action, and saved only when the edit dialog reports success. Setup does the first load of both
 * grids and subscribes to contract selection, so selection drives Proposals only after Setup has
 * run.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for QuoteContracts.xaml
    /// </summary>
    public partial class QuoteContracts : UserControl, IMasterDetailControl<Quote>, IBasePanel
    {

        /// <summary>
        /// Loaded once in the constructor; the setup action edits this same instance in place and
        /// then saves it back.
        /// </summary>
        private readonly QuoteContractsSettings _settings;
        
        public Quote Master
        {
            get => Contracts.Master;
            set => Contracts.Master = value;
            
        }
        
        public QuoteContracts()
        {
            InitializeComponent();
            _settings = new GlobalConfiguration<QuoteContractsSettings>().Load();
        }
        
        public bool IsReady { get; set; }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public void CreateToolbarButtons(IPanelHost host)
        {
            host.CreatePanelAction(new PanelAction("Create Job", Lucide.check_circle, CreateJob));
            host.CreateSetupAction(new PanelAction()
            {
                Caption = "Contracts Settings",
                ImageSource = Lucide.file_signature,
                OnExecute = (action) =>
                {
                    // The collection expression wraps the single settings object as the list of
                    // items to edit.
                    if (new DynamicItemsListGrid<QuoteContractsSettings>().EditItems([_settings]))
                    {
                        // If successful, save the new settings
                        new GlobalConfiguration<QuoteContractsSettings>().Save(_settings);
                    }
                }
            });
        }

        private void CreateJob(PanelAction action)
        {
            
        }

        public string SectionName => "Quote Contracts";
        
        public DataModel DataModel(Selection selection)
        {
            var ids = Contracts.ExtractValues(x => x.ID, selection).ToArray();
            return new BaseDataModel<QuoteContract>(Filter<QuoteContract>.Where(x => x.ID).InList(ids));
        }

        public void Heartbeat(System.TimeSpan time)
        {
        }

        public void Refresh()
        {
            Contracts.Refresh();
        }

        public System.Collections.Generic.Dictionary<string, object[]> Selected()
        {
            // Returns an empty map, so this panel reports no selected records to its host.
            return new System.Collections.Generic.Dictionary<string, object[]>();
        }

        public void Setup()
        {
            Contracts.Refresh(true, false);
            Proposals.Refresh(true, false);
            // The handler is attached on each Setup call rather than in the constructor.
            Contracts.OnSelectItem += Contracts_OnSelectItem;
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }
        
        private void Contracts_OnSelectItem(object? sender, DynamicGridSelectionEventArgs e)
        {
            // Only the first selected contract is used; with none, Proposals gets a null master
            // and is refreshed anyway.
            var selected = e.Rows?.FirstOrDefault();
            Proposals.Master = selected?.ToObject<QuoteContract>();
            Proposals.Refresh();
        }
        
    }
}
