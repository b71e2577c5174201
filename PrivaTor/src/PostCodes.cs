/*
 * Provides the post code setup screens: flat Country, State and Locality grids chained by parent
 * ID, plus a tree grid over LocalitySummary rows. StateGrid and LocalityGrid add a parent ID
 * filter to every reload and stamp that ID onto new items, so the owner must set CountryId or
 * StateId before refreshing them. PostCodePanel does this from its selection events. LocalityTree
 * nests rows by ID and ParentID, and routes add, edit and delete to the Country, State or Locality
 * entity that matches each row's Type. PostCodeWindow only loads the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PropertyChanged;

namespace PrivaTor
{
    public class CountryGrid : DynamicDataGrid<Country>
    {
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.MultiSelect = true;
        }
    }

    public class StateGrid : DynamicDataGrid<State>
    {
        /// <summary>
        /// Set by PostCodePanel from the country selection; when nothing is selected it is
        /// Guid.Empty, so the filter only matches states whose country link is Guid.Empty.
        /// </summary>
        public Guid CountryId { get; set; }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.MultiSelect = true;
        }

        protected override void Reload(
            Filters<State> criteria,
            Columns<State> columns,
            ref SortOrder<State> sort,
            System.Threading.CancellationToken token,
            Action<CoreTable, Exception> action
        )
        {
            // The country filter is added to the caller's criteria before the base reload, so the
            // query itself is restricted to the current country.
            criteria.Add(FilterBuilder.IsEqualTo<State, Guid>(Filter<State>.Where(x => x.Country.ID), CountryId));

            base.Reload(criteria, columns, ref sort, token, action);
        }

        public override State CreateItem()
        {
            var item = base.CreateItem();
            // New states are attached to the country being shown, so they pass the same filter on
            // the next reload.
            item.Country.ID = CountryId;
            return item;
        }
    }

    public class LocalityGrid : DynamicDataGrid<Locality>
    {
        /// <summary>
        /// Set from the state selection, and cleared to Guid.Empty whenever the country selection
        /// changes.
        /// </summary>
        public Guid StateId { get; set; }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.MultiSelect = true;
        }
        
        protected override void Reload(
            Filters<Locality> criteria,
            Columns<Locality> columns,
            ref SortOrder<Locality> sort,
            System.Threading.CancellationToken token,
            Action<CoreTable, Exception> action
        )
        {
            
            // Restricts the query to localities of the current state, in the same way as
            // StateGrid.
            criteria.Add(FilterBuilder.IsEqualTo<Locality, Guid>(Filter<Locality>.Where(x => x.State.ID), StateId));
            
            base.Reload(criteria, columns, ref sort, token, action);
        }
        
        public override Locality CreateItem()
        {
            var item = base.CreateItem();
            // New localities are attached to the state being shown.
            item.State.ID = StateId;
            return item;
        }
    }

    public class LocalityTree : DynamicDataGrid<LocalitySummary>
    {
        protected override void Init()
        {
            base.Init();

            // Type is kept out of view but is read by the add, edit and delete handlers to decide
            // which entity a row represents.
            HiddenColumns.Add(x => x.Type);
            
            // Replaces the grid's context menu with a new one that holds only a separator.
            ContextMenu = new Fluent.ContextMenu();
            ContextMenu.Items.Add(new Separator());
            
            AddEditButton("Import", ObmeLor.WPF.Lucide.download, ImportFile);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.AddRows = true;
            options.EditRows = true;
            options.DeleteRows = true;
            options.FilterRows = true;
        }

        protected override IDynamicGridUIComponent<LocalitySummary> CreateUIComponent()
        {
            // Rows are nested under the row whose ID equals their ParentID; rows whose ParentID is
            // Guid.Empty appear at the top level.
            return new DynamicGridTreeUIComponent<LocalitySummary, Guid>(
                x => x.ID,
                x => x.ParentID,
                Guid.Empty
            )
            {
                Parent = this
            };
        }

        private void CreateCountry()
        {
            var country = new Country();
            Edit(country);
        }

        private void CreateState(Guid country)
        {
            var state = new State();
            state.Country.ID = country;
            Edit(state);
        }

        private void CreateLocality(Guid state)
        {
            var item = new Locality();
            item.State.ID = state;
            Edit(item);
        }

        /// <summary>
        /// Edits the item through a temporary grid of its concrete type, and refreshes the tree
        /// only when EditItems returns true.
        /// </summary>
        private void Edit<T>(T item) where T: Entity, IRemotable, IPersistent, new()
        {

            var grid = new DynamicDataGrid<T>();
            if (grid.EditItems(new[] {item}))
            {
                Refresh(false);
            }
        }
        
        private void Delete<T>(Guid id) where T: Entity, IRemotable, IPersistent, new()
        {
            // Uses the last dotted segment of the entity name in the prompt; for example,
            // "A.B.State" becomes "State".
            var name = CoreUtils.EntityName(typeof(T)).Split('.').Last();

            if (MessageWindow.ShowYesNo($"Are you sure you wish to delete this {name}?", "Confirm Delete"))
            {   
                // The delete runs inside a modal progress window, using a new T that carries only
                // the ID; the tree refreshes after the window closes.
                ObmeLor.WPF.Progress.ShowModal("Deleteing Items", (progress) =>
                {
                    T t = new ();
                    t.ID = id;
                    Client.Delete(t.InArray(), "Deleted from Post Codes Setup Screen");

                });
                Refresh(false);
            }
        }

        /// <summary>
        /// With no selection, a country is created directly. A country row offers a child state or
        /// a new country. A state row offers a child locality, a sibling state under the same
        /// country, or a country. Any other row creates a sibling locality under its parent state.
        /// </summary>
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            var selectedRow = SelectedRows.FirstOrDefault();
            if (selectedRow == null)
            {
                CreateCountry();
                return;
            }
            
            var type = selectedRow.Get<LocalitySummary, LocalityType>(x => x.Type, true);
            
            if (type == LocalityType.Country)
            {
                Fluent.ContextMenu context = new Fluent.ContextMenu();
                context.Items.Add(new MenuItem {
                    Header = "Create State",
                    Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(() =>
                    {
                        // The selected country's own ID becomes the new state's country.
                        CreateState(selectedRow.Get<LocalitySummary, Guid>(x => x.ID, true));
                    }),
                });
                context.Items.Add(new Separator());
                context.Items.Add(new MenuItem {
                    Header = "Create Country",
                    Command = new  Microsoft.Xaml.Behaviors.Core.ActionCommand(() =>
                    {
                        CreateCountry();
                    }),
                });
                context.IsOpen = true;
            }
            else if (type == LocalityType.State)
            {
                Fluent.ContextMenu context = new Fluent.ContextMenu();
                context.Items.Add(new MenuItem {
                    Header = "Create Locality",
                    Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(() =>
                    {
                        CreateLocality(selectedRow.Get<LocalitySummary, Guid>(x => x.ID, true));
                    }),
                });
                context.Items.Add(new Separator());
                context.Items.Add(new MenuItem {
                    Header = "Create State",
                    Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(() =>
                    {
                        // A state row's ParentID is its country, so this creates a sibling state.
                        CreateState(selectedRow.Get<LocalitySummary, Guid>(x => x.ParentID, true));
                    }),
                });
                context.Items.Add(new MenuItem {
                    Header = "Create Country",
                    Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(() =>
                    {
                        CreateCountry();
                    }),
                });
                context.IsOpen = true;
            }
            else
            {
                // A locality row's ParentID is its state, so the new locality becomes a sibling.
                CreateLocality(selectedRow.Get<LocalitySummary, Guid>(x => x.ParentID, true));
            }
        }

        /// <summary>
        /// Builds the concrete entity from the summary row; for states and localities, the parent
        /// link is copied from ParentID and CommitChanges is called before the editor opens.
        /// </summary>
        protected override void DoEdit()
        {
            var row = SelectedRows.FirstOrDefault();
            if (row == null) return;

            if (row.Get<LocalitySummary, LocalityType>(x => x.Type, true) == LocalityType.Country)
            {
                Edit(row.ToObject<Country>());
            }
            else if (row.Get<LocalitySummary, LocalityType>(x => x.Type, true) == LocalityType.State)
            {
                var item = row.ToObject<State>();
                item.Country.ID = row.Get<LocalitySummary, Guid>(x => x.ParentID, true);
                item.CommitChanges();
                
                Edit(item);
            }
            else
            {
                var item = row.ToObject<Locality>();
                item.State.ID = row.Get<LocalitySummary, Guid>(x => x.ParentID, true);
                item.CommitChanges();
                Edit(item);
            }
        }
        
        /// <summary>
        /// The row's Type decides which entity is deleted, and Delete asks for confirmation first.
        /// </summary>
        protected override void DoDelete()
        {
            var row = SelectedRows.FirstOrDefault();
            if (row == null) return;

            if (row.Get<LocalitySummary, LocalityType>(x => x.Type, true) == LocalityType.Country)
            {
                Delete<Country>(row.Get<LocalitySummary, Guid>(x => x.ID, true));
            }
            else if (row.Get<LocalitySummary, LocalityType>(x => x.Type, true) == LocalityType.State)
            {
                Delete<State>(row.Get<LocalitySummary, Guid>(x => x.ID, true));
            }
            else
            {
                Delete<Locality>(row.Get<LocalitySummary, Guid>(x => x.ID, true));
            }
        }

        /// <summary>
        /// The import runs through a fresh Locality grid, so imported rows are Locality records.
        /// </summary>
        private bool ImportFile(Button button, CoreRow[] rows)
        {
            var grid = new DynamicDataGrid<Locality>();
            grid.Import();
            
            return true;
        }
        
    }
    
    public partial class PostCodePanel : IPanel<Country>
    {
        public PostCodePanel()
        {
            InitializeComponent();
        }
        

        /// <summary>
        /// On a new country selection, the state grid is retargeted and the locality grid is
        /// cleared, because the previous state may belong to another country.
        /// </summary>
        private void CountryGrid_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            StateGrid.CountryId = CountryGrid.SelectedRows.FirstOrDefault()?.Get<Country, Guid>(x => x.ID) ?? Guid.Empty;
            StateGrid.Refresh();
            
            LocalityGrid.StateId = Guid.Empty;
            LocalityGrid.Refresh();
        }

        /// <summary>
        /// With no state selected, the locality grid is filtered by Guid.Empty.
        /// </summary>
        private void StateGrid_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            LocalityGrid.StateId = StateGrid.SelectedRows.FirstOrDefault()?.Get<State, Guid>(x => x.ID) ?? Guid.Empty;
            LocalityGrid.Refresh();
        }

        /// <summary>
        /// Refreshes all four grids with a first argument of true, whereas Refresh passes false and
        /// true.
        /// </summary>
        public void Setup()
        {
            LocalityTree.Refresh(true, false);
            CountryGrid.Refresh(true, false);
            StateGrid.Refresh(true, false);
            LocalityGrid.Refresh(true, false);
        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel) { }

        public void Refresh()
        {
            LocalityTree.Refresh(false, true);
            CountryGrid.Refresh(false, true);
            StateGrid.Refresh(false, true);
            LocalityGrid.Refresh(false, true);
        }

        public string SectionName { get; }
        /// <summary>
        /// Returns the same unfiltered Locality model whatever the selection is.
        /// </summary>
        public DataModel DataModel(Selection selection)
        {
            return new AutoDataModel<Locality>(null);
        }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public bool IsReady { get; set; }

        public void CreateToolbarButtons(IPanelHost host) {}
    
        /// <summary>
        /// Reports no selected items.
        /// </summary>
        public Dictionary<string, object[]> Selected()
        {
            return new();
        }

        public void Heartbeat(TimeSpan time) {}
    }
    
    public partial class PostCodeWindow : Window
    {
        public PostCodeWindow()
        {
            InitializeComponent();
            // The tree is loaded as soon as the window is constructed.
            LocalityTree.Refresh(true, true);
        }
    }
}
