/*
 * Hosts an equipment grid (`_Equipment`) that three controls narrow down: a group list, a
 * free-text search checked row by row, and a customer filter that stored panel settings can switch
 * on or off. `Setup` must run first. It seeds the grid's customer and group IDs, loads the
 * settings, applies them, refreshes the grid and fills the group list with thumbnails. Each
 * handler updates the shared state (`_searchfilter`, `_customercode` and the grid's `CustomerID`
 * and `GroupID`) and then refreshes the grid. `CustomerID` holds `Guid.Empty` when the filter is
 * on but no customer is chosen, and `CoreUtils.FullGuid` while the filter is off. A `GroupID` of
 * `FullGuid` means all groups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;
using ObmeLor.Configuration;

namespace PrivaTor
{
    public partial class EquipmentPanel : UserControl, IPanel<Equipment>
    {
        /// <summary>
        /// Assigned only in `Setup` and read by `ReconfigurePanel` and the settings dialog, so both
        /// need `Setup` to have run.
        /// </summary>
        private EquipmentPanelSettings _settings;
        
        /// <summary>
        /// Items bound to the `Groups` list as (display text, group ID, image); entry 0 is the "All
        /// Items" entry whose ID is `FullGuid`.
        /// </summary>
        public ObservableCollection<Tuple<string, Guid, ImageSource>> GroupList { get; private set; }
        
        /// <summary>
        /// Gates the grid refresh in `ReconfigurePanel`; `Setup` refreshes the grid on its own, so
        /// no refresh is needed there.
        /// </summary>
        public bool IsReady { get; set; }

        /// <summary>
        /// Last search text actually applied; handlers compare the box against it so an unchanged
        /// text causes no refresh.
        /// </summary>
        private string _searchfilter = "";
        /// <summary>
        /// Code of the customer currently applied to the grid, or empty when none is chosen.
        /// </summary>
        private string _customercode = "";

        /// <summary>
        /// Customer (ID, Code, Name) list, filled once by `CheckCustomerCache` and not reloaded
        /// afterwards.
        /// </summary>
        private List<Tuple<Guid, string, string>>? _customers;


        public EquipmentPanel()
        {
            GroupList = new ObservableCollection<Tuple<string, Guid, ImageSource>>();
            InitializeComponent();
        }
        
        public Type DataType()
        {
            return typeof(Equipment);
        }
        
        public event DataModelUpdateEvent? OnUpdateDataModel;

        public Dictionary<string, object[]> Selected()
        {
            // Keyed by the entity name of `Equipment`, with the grid's selected rows as the
            // values.
            return new Dictionary<string, object[]>
            {
                { CoreUtils.EntityName(typeof(Equipment)), _Equipment.SelectedRows }
            };
        }

        public void Setup()
        {
            // Starts as "filter on, no customer"; `ReconfigurePanel` switches this to `FullGuid`
            // if the customer filter is disabled.
            _Equipment.CustomerID = Guid.Empty;
            _Equipment.GroupID = CoreUtils.FullGuid;
            _settings = new GlobalConfiguration<EquipmentPanelSettings>("").Load(true)!;

            // Has to follow the settings load, since it reads `_settings`.
            ReconfigurePanel();
            _Equipment.Refresh(true);

            GroupList.Add(new Tuple<string, Guid, ImageSource>("All Items", CoreUtils.FullGuid, Lucide.boxes));

            var groups = new Client<EquipmentGroup>().Query(null,
                    Columns.None<EquipmentGroup>()
                        .Add(x => x.ID)
                        .Add(x => x.Description)
                        .Add(x => x.Thumbnail.ID),
                    new SortOrder<EquipmentGroup>(x => x.Code)
                );

            // Distinct, non-empty thumbnail IDs, so every image comes from one query and groups
            // without a thumbnail add nothing to it.
            var thumbnails = groups.ExtractValues<EquipmentGroup, Guid>(c => c.Thumbnail.ID).Distinct().Where(x => x != Guid.Empty).ToArray();

            // Skips the server call entirely when no group has a thumbnail.
            Document[] images = thumbnails.Any() ? new Client<Document>().Load(Filter<Document>.Where(x => x.ID).InList(thumbnails)) : [];

            foreach (var row in groups.Rows)
            {
                // Matches the group's thumbnail to a loaded document; if no document matches or
                // `LoadImage` gives null, the pencil-ruler icon is used instead.
                var image = ImageUtils.LoadImage(images.FirstOrDefault(x => x.ID.Equals(row.Get<EquipmentGroup, Guid>(c => c.Thumbnail.ID)))
                    ?.Data) ?? Lucide.pencil_ruler;

                GroupList.Add(
                    new Tuple<string, Guid, ImageSource>(
                        row.Get<EquipmentGroup, string>(c => c.Description),
                        row.Get<EquipmentGroup, Guid>(c => c.ID),
                        image
                    )
                );
            }

            // With no groups only "All Items" would be listed, so the list is hidden.
            Groups.Visibility = groups.Rows.Any() ? Visibility.Visible : Visibility.Collapsed;
            Groups.ItemsSource = GroupList;
            // Selecting entry 0 raises `SelectionChanged`, but `GroupID` is already `FullGuid`, so
            // no second refresh occurs.
            Groups.SelectedIndex = 0;
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        
        }

        public void CreateToolbarButtons(IPanelHost host)
        {
            EquipmentSetupActions.TrackerTypes(host);
            EquipmentSetupActions.WebStickers(host);
            EquipmentSetupActions.DigitalKeys(host);
            EquipmentSetupActions.EquipmentGroups(host);
            EquipmentSetupActions.FuelTypes(host);
            host.CreateSetupSeparator();
            host.CreateSetupAction("Equipment Settings", Lucide.settings_2, EquipmentSettingsClick);
            host.CreateSetupAction("Edit Geofences", Lucide.map, EditGeofencesClick);
        }

        private void EditGeofencesClick(PanelAction obj)
        {
            new MasterList(typeof(GeoFenceDefinition)).ShowDialog();
        }

        private void EquipmentSettingsClick(PanelAction obj)
        {
            var pages = new DynamicEditorPages();
            var buttons = new DynamicEditorButtons();
            // The help button opens a documentation page named after the entity type, with the
            // camel-case name split into words and the spaces replaced by underscores.
            buttons.Add("", Lucide.circle_help, _settings, (_, _) =>
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://docs.example/wiki/index.php/" + CoreUtils.SplitCamelCase(typeof(Equipment).Name).Replace(" ", "_"),
                    UseShellExecute = true
                });
            });
            
            var form = new DynamicEditorForm(typeof(EquipmentPanelSettings), pages, buttons)
            {
                Items = [_settings]
            };
            // Only a confirmed dialog saves the settings and reapplies them to the controls and
            // the grid filter.
            if (form.ShowDialog() == true)
            {
                new GlobalConfiguration<EquipmentPanelSettings>("").Save(_settings);
                ReconfigurePanel();
            }
        }
        
        private void ReconfigurePanel()
        {
            // The four customer controls are always shown or hidden together.
            CustomerLabel.Visibility = _settings.CustomerFilterEnabled ? Visibility.Visible : Visibility.Collapsed;
            Customer.Visibility = _settings.CustomerFilterEnabled ? Visibility.Visible : Visibility.Collapsed;
            CustomerSearch.Visibility = _settings.CustomerFilterEnabled ? Visibility.Visible : Visibility.Collapsed;
            CustomerName.Visibility = _settings.CustomerFilterEnabled ? Visibility.Visible : Visibility.Collapsed;
            // Turning the filter off clears any chosen customer and uses `FullGuid`. Turning it on
            // maps `FullGuid` back to `Guid.Empty` but keeps a real customer ID.
            if (!_settings.CustomerFilterEnabled)
            {
                _Equipment.CustomerID = CoreUtils.FullGuid;
                _customercode = "";
                Customer.Text = "";
                CustomerName.Text = "";
            }
            else
            {
                if (_Equipment.CustomerID == CoreUtils.FullGuid) _Equipment.CustomerID = Guid.Empty;
            }
            // Before `IsReady` is set, the refresh is skipped; `Setup` performs its own after this
            // call.
            if (IsReady)
            {
                _Equipment.Refresh(false, true);
            }
        }

        public void Refresh()
        {
            _Equipment.Refresh(false, true);
        }

        public string SectionName => "Equipment";
        public DataModel DataModel(Selection selection)
        {
            // If the grid or the extracted values are null, an empty ID list is used.
            var ids = _Equipment?.ExtractValues(x => x.ID, selection)?.ToArray() ?? [];
            
            return new BaseDataModel<Equipment>(Filter<Equipment>.Where(x => x.ID).InList(ids), null, null);
        }

        public void Heartbeat(TimeSpan time)
        {
            
        }

        /// <summary>
        /// Client-side row filter. With search text set, a row passes if any string column contains
        /// that text, ignoring case through `ToUpper`; for example "pump" keeps a row with "Water
        /// Pump". Non-string columns are never searched. An empty or whitespace filter passes every
        /// row.
        /// </summary>
        private bool EV_OnFilterRecord(CoreRow row)
        {
            if (!string.IsNullOrWhiteSpace(_searchfilter))
            {
                for (int i = 0; i < row.Table.Columns.Count; i++)
                {
                    if (row.Table.Columns[i].DataType == typeof(string))
                    {
                        if (row.Values[i] is string value && !string.IsNullOrEmpty(value))
                        {
                            if (value.ToUpper().Contains(_searchfilter.ToUpper()))
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }

            return true;
        }
        
        private void Groups_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Previous group, kept so the grid reloads only when the group really changes.
            var changed = _Equipment.GroupID;

            // An empty selection or the "All Items" entry both mean every group.
            if (e.AddedItems.Count == 0 || Groups.SelectedIndex == 0)
            {
                _Equipment.GroupID = CoreUtils.FullGuid;
            }
            else
            {
                var item = (Tuple<string, Guid, ImageSource>)e.AddedItems[0]!;

                _Equipment.GroupID = item.Item2;
            }

            if (changed != _Equipment.GroupID)
            {
                _Equipment.Refresh(false, true);
            }
        }
        
        private void Search_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Clearing the box drops the filter at once; any other text waits for Enter in
            // `Search_OnKeyUp`.
            if (string.IsNullOrEmpty(Search.Text) && !string.Equals(Search.Text, _searchfilter))
            {
                _searchfilter = "";
                _Equipment.Refresh(false, false);
            }
        }

        private void Search_OnKeyUp(object sender, KeyEventArgs e)
        {
            if (CoreUtils.Contains(new[] { Key.Enter, Key.Return }, e.Key) && !string.Equals(Search.Text, _searchfilter))
            {
                _searchfilter = Search.Text;
                _Equipment.Refresh(false, false);
            }
        }

        private void CheckCustomerCache()
        {
            // `??=` runs the query only on first use, sorted by name.
            _customers ??= new Client<Customer>().Query(null, 
                Columns.None<Customer>().Add(x => x.ID).Add(x => x.Code).Add(x => x.Name),
                new SortOrder<Customer>(x => x.Name)
            ).ToTuples<Customer, Guid, string, string>(x => x.ID, x => x.Code, x => x.Name).ToList();
        }

        private void DoSearchCustomers()
        {
            // The dialog opens pre-filtered to customers whose Code contains the text typed in the
            // box.
            var multiselect = new MultiSelectDialog<Customer>(null, Columns.None<Customer>().Add(x => x.ID).Add(x => x.Code).Add(x => x.Name));

            // On confirm, the first selected customer is applied. On cancel, the customer is
            // cleared back to `Guid.Empty`, and the grid refreshes either way.
            if (multiselect.ShowDialog("Code", Customer.Text, Syncfusion.Data.FilterType.Contains))
            {
                var item = multiselect.Items().First();
                _customercode = item.Code;
                Customer.Text = item.Code;
                CustomerName.Text = item.Name;
                _Equipment.CustomerID = item.ID;
            }
            else
            {
                _customercode = "";
                Customer.Text = "";
                CustomerName.Text = "";
                _Equipment.CustomerID = Guid.Empty;
            }

            _Equipment.Refresh(false, true);
        }
        
        private void CustomerSearch_OnClick(object sender, RoutedEventArgs e)
        {
            DoSearchCustomers();
        }

        private void Customer_OnKeyUp(object sender, KeyEventArgs e)
        {
            // On Enter with a changed code, an exact, case-sensitive code match in the cache is
            // applied directly; with no match, the selection dialog opens instead.
            if (CoreUtils.Contains(new[] { Key.Enter, Key.Return }, e.Key) && !string.Equals(Customer.Text, _customercode))
            {
                CheckCustomerCache();
                var match = _customers!.FirstOrDefault(x => string.Equals(x.Item2, Customer.Text));

                if (match != null)
                {
                    _customercode = match.Item2;
                    CustomerName.Text = match.Item3;
                    _Equipment.CustomerID = match.Item1;
                    
                    _Equipment.Refresh(false, true);
                }
                else
                {
                    DoSearchCustomers();
                }
            }
        }
        
        private void Customer_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // An emptied customer box resets to "filter on, no customer" and reloads.
            if (string.IsNullOrEmpty(Customer.Text) && !string.Equals(Customer.Text, _customercode))
            {
                _Equipment.CustomerID = Guid.Empty;
                _customercode = "";
                CustomerName.Text = "";
                _Equipment.Refresh(false, true);
            }
        }
        
    }
}
