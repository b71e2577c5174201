/*
 * A WPF panel shows job stages through its Grid control and turns grid selections into job-stage
 * data models and selection maps for its host. The constructor loads global settings, and
 * CreateToolbarButtons adds setup actions that open dialogs and then refresh the grid. Setup
 * clears the grid's check types before its first refresh, and Refresh reloads without that reset.
 * CheckTypeSelectionGrid keeps a list of check types that is fetched once by ID after the IDs are
 * assigned, and users can extend it through a multi-select dialog.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;
using PrivaTor.Configuration;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor
{
    public class ProductionManagementPanelSettings : IGlobalConfigurationSettings
    {
        /// <summary>
        /// Defaults to an empty array, so a new settings object never has a null list.
        /// </summary>
        public Guid[] CheckTypes { get; set; } = Array.Empty<Guid>();
    }

    public partial class ProductionManagementPanel : UserControl, IPanel<JobStageCheck>
    {
        private ProductionManagementPanelSettings _settings;

        public ProductionManagementPanel()
        {
            InitializeComponent();

            _settings = new GlobalConfiguration<ProductionManagementPanelSettings>().Load(true);
        }

        public bool IsReady { get; set; }

        public string SectionName => "Production Management";

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public void CreateToolbarButtons(IPanelHost host)
        {
            host.CreateSetupAction("Setup Check Types", Lucide.warehouse, action =>
            {
                MasterList window = new MasterList(typeof(JobStageCheckType));
                window.ShowDialog();
                // Once the master list dialog closes, the check types are cleared and the grid is
                // refreshed, so edits made in the dialog are shown.
                Grid.SetCheckTypes(Array.Empty<Guid>());
                Grid.Refresh(true, true);
            });

            host.CreateSetupActionIf<CanCustomiseModules>("Setup Bookings Custom Modules", Lucide.truck, action =>
            {
                string section = ProductionManagementGrid.AssignmentScriptSection;
                // Filter.None gives a bookings model that matches no job stages; the module
                // manager gets it together with the assignment-script section.
                JobStageBookingsDataModel dataModel = new JobStageBookingsDataModel(Filter.None<JobStage>());

                CustomModuleManager window = new CustomModuleManager()
                {
                    Section = section,
                    DataModel = dataModel,
                    SectionDisplay = "Bookings"
                };

                window.ShowDialog();
            });
        }

        public DataModel DataModel(Selection selection)
        {
            // The IDs of the selected rows become an InList filter, so an empty selection yields a
            // model with an empty ID list.
            Guid[] ids = Grid.ExtractValues<Guid>(e => e.ID, selection).ToArray();
            return new BaseDataModel<JobStage>(Filter<JobStage>.Where(x => x.ID).InList(ids));
        }

        public Dictionary<string, object[]> Selected()
        {
            var result = new Dictionary<string, object[]>();
            string entityName = typeof(JobStage).EntityName();
            // The selected rows are stored under the JobStage entity name, the only key in the
            // result.
            result[entityName] = Grid.SelectedRows;
            return result;
        }

        public void Heartbeat(TimeSpan time)
        {
        }

        public void Setup()
        {
            Grid.SetCheckTypes(Array.Empty<Guid>());
            Grid.Refresh(true, false);
        }

        public void Refresh()
        {
            Grid.Refresh(false, true);
        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
        }
    }

    class CheckTypeSelectionGrid : DynamicItemsListGrid<JobStageCheckType>
    {
        private bool _loaded = false;

        public Guid[] CheckTypeIDs
        {
            // The getter reads the IDs of the loaded Items, not _checkTypeIDs, so right after a
            // set it returns the old rows until the next Reload.
            get => Items.ToArray(x => x.ID);
            set
            {
                _checkTypeIDs = value;
                // Clearing the flag makes the next Reload query the newly assigned IDs.
                _loaded = false;
            }
        }

        private Guid[] _checkTypeIDs = Array.Empty<Guid>();

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            options.Clear();
            options.AddRows = true;
            options.DeleteRows = true;
            options.MultiSelect = true;
        }

        public override DynamicGridColumns GenerateColumns()
        {
            var columns = new DynamicGridColumns<JobStageCheckType>();

            columns.Add(x => x.Code);
            columns.Add(x => x.Description);
            columns.Add(x => x.EntityType);

            return columns;
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // Items already in the grid are left out of the dialog, so the same type can't be
            // picked twice; nothing changes if the dialog is cancelled.
            if (MultiSelectDialog.SelectItems<JobStageCheckType>(out var items, Filter<JobStageCheckType>.Where(x => x.ID).NotInList(CheckTypeIDs), DataColumns()))
            {
                Items.AddRange(items);
                Refresh(false, true);
                DoChanged();
            }
        }

        protected override void Reload(Filters<JobStageCheckType> criteria, Columns<JobStageCheckType> columns, ref SortOrder<JobStageCheckType> sort, CancellationToken token, Action<CoreTable?, Exception?> action)
        {
            // The query runs only on the first Reload after the IDs are set, so later reloads keep
            // rows that were added or deleted in memory.
            if (!_loaded)
            {
                Items = Client.Query<JobStageCheckType>(Filter<JobStageCheckType>.Where(x => x.ID).InList(_checkTypeIDs)).ToList<JobStageCheckType>();
                _loaded = true;
            }
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
