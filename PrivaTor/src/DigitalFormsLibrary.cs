/*
 * Shows a grid of digital forms, grouped in a side list by their AppliesTo value, with variable,
 * layout, report and document grids that follow the selected form, plus a roles tab. Setup must
 * run first: it loads the split-panel settings, links the variable, layout and report grids to
 * each other and refreshes every grid. After each forms refresh, Forms_AfterRefresh rebuilds the
 * group list from the loaded rows and reselects the current group. Groups_SelectionChanged sets
 * CurrentGroup and AllItems and refilters the grid, and Forms_OnFilterRecord reads those two
 * fields to decide which rows to show. Selecting a form enables the detail grids through the
 * DetailsEnabled binding.
 */
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using System.Windows.Controls.Primitives;
using ObmeLor.Configuration;

using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor;

public partial class DigitalFormsLibrary : INotifyPropertyChanged, IPanel<DigitalForm>
{
    /// <summary>
    /// AppliesTo value of the selected group, or null for "All Items". It is also the default
    /// AppliesTo given to new forms.
    /// </summary>
    private string? CurrentGroup;

    /// <summary>
    /// True while Forms_AfterRefresh rebuilds and reselects the group list, so that
    /// Groups_SelectionChanged ignores the selection changes this causes.
    /// </summary>
    private bool _refreshing;

    private DigitalFormsLibrarySettings _settings;

    /// <summary>
    /// Each entry holds the display text, the AppliesTo value it filters on (null for "All Items")
    /// and an icon. The list is rebuilt on every forms refresh.
    /// </summary>
    public List<Tuple<string, string?, ImageSource>> GroupList { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _detailsEnabled;
    /// <summary>
    /// Raises PropertyChanged so the detail grids bound in the constructor enable or disable with
    /// it.
    /// </summary>
    public bool DetailsEnabled
    {
        get => _detailsEnabled;
        set
        {
            _detailsEnabled = value;
            OnPropertyChanged(nameof(DetailsEnabled));
        }
    }

    public DigitalFormsLibrary()
    {
        InitializeComponent();

        // The detail grids stay disabled until a form is selected.
        Variables.Bind(UserControl.IsEnabledProperty, this, x => x.DetailsEnabled, mode: BindingMode.OneWay);
        Layouts.Bind(UserControl.IsEnabledProperty, this, x => x.DetailsEnabled, mode: BindingMode.Default);
        Reports.Bind(UserControl.IsEnabledProperty, this, x => x.DetailsEnabled, mode: BindingMode.Default);
        Documents.Bind(UserControl.IsEnabledProperty, this, x => x.DetailsEnabled, mode: BindingMode.Default);
    }

    private void DoLoadSettings()
    {
        _settings = new UserConfiguration<DigitalFormsLibrarySettings>().Load();
        FormsSplitPanel.View = _settings.View;
        FormsSplitPanel.AnchorWidth = _settings.AnchorWidth;
    }
    
    private void DoSaveSettings()
    {
        _settings.View = FormsSplitPanel.View;
        _settings.AnchorWidth = FormsSplitPanel.AnchorWidth;
        new UserConfiguration<DigitalFormsLibrarySettings>().Save(_settings);
    }
    
    public bool IsReady { get; set; } = false;

    public string SectionName
    {
        get => "Digital Forms Library";
    }

    public event DataModelUpdateEvent? OnUpdateDataModel;

    public Dictionary<string, object[]> Selected()
    {
        return new Dictionary<string, object[]>()
        {
            { CoreUtils.EntityName(typeof(DigitalForm)), Forms.SelectedRows }
        };
    }

    public DataModel DataModel(Selection selection)
    {
        // Takes the IDs of the forms in the given selection and builds a data model filtered to
        // exactly those IDs.
        Guid[] ids = Forms.ExtractValues(x => x.ID, selection).ToArray();

        return new AutoDataModel<DigitalForm>(
            FilterBuilder.InList(Filter<DigitalForm>.Where(x => x.ID), ids)
        );
    }

    public void CreateToolbarButtons(IPanelHost host) {}

    public void Setup()
    {
        DoLoadSettings();
        
        // The grids are linked to each other before any of them is refreshed.
        Variables.LayoutGrid = Layouts;
        Layouts.VariableGrid = Variables; 
        Reports.VariableGrid = Variables; 
        Reports.LayoutGrid = Layouts; 
        Forms.Refresh(true, false);
        Variables.Refresh(true, false);
        Layouts.Refresh(true, false);
        Reports.Refresh(true, false);
        Documents.Refresh(true, false);
        // The roles tab shows only when the user can view forms, roles and role-form links.
        RolesTab.Visibility = Security.CanView<DigitalForm>() && Security.CanView<Selnoto.Classes.Role>() &&
                              Security.CanView<Selnoto.Classes.RoleForm>()
            ? Visibility.Visible
            : Visibility.Collapsed;

        // If at most one tab is still visible, it is collapsed as well and selected, so its
        // content shows without a lone tab header.
        var tabs = Tab.Items.OfType<DynamicTabItem>().Where(x => x.Visibility == Visibility.Visible).ToList();
        if (tabs.Count <= 1)
        {
            foreach (var tab in tabs)
            {
                tab.Visibility = Visibility.Collapsed;
                Tab.SelectedItem = tab;
            }
        }
    }
    
    private void Tab_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested inside the tabs, so only changes
        // raised by the tab control itself refresh anything.
        if (!ReferenceEquals(e.OriginalSource, Tab))
            return;
        RefreshCurrentTab();
    }

    private void RefreshCurrentTab()
    {
        if (Tab.SelectedTab == FormsTab)
        {
            RefreshFormsTab();
        }
        else if (Tab.SelectedTab == RolesTab)
        {
            RefreshRoleTab();
        }
    }

    private void RefreshFormsTab()
    {
        Forms.Refresh(false, true);
    }

    private void RefreshRoleTab()
    {
        DigitalFormRoles.Refresh(true, true);
    }

    public void Refresh()
    {
        RefreshCurrentTab();
    }

    public void Heartbeat(TimeSpan time) {}
    public void Shutdown(System.ComponentModel.CancelEventArgs cancel) {}

    private void Forms_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        // Only the first selected row drives the details. An empty selection gives null, which
        // disables the detail grids and clears their form.
        DigitalForm? row = e.Rows?.FirstOrDefault()?.ToObject<DigitalForm>();
        DetailsEnabled = row is not null;
        
        Layouts.Form = row;
        Layouts.Refresh(false, true);
        Variables.Form = row;
        Variables.Refresh(false, true);
        Reports.Form = row;
        Reports.Refresh(false, true);
        
        Documents.Item = row;
        Documents.Refresh(false, true);
    }

    /// <summary>
    /// True when "All Items" is selected. In that mode the filter passes every row and ignores
    /// CurrentGroup.
    /// </summary>
    private bool AllItems = true;

    private void Groups_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshing || !ReferenceEquals(e.OriginalSource, Groups))
            return;

        string? newGroup;
        var wasAllItems = AllItems;
        // No added item, or index 0 (the "All Items" entry, which sorts first), means show
        // everything. The first entry's Item2 is then null.
        if (e.AddedItems.Count == 0 || Groups.SelectedIndex == 0)
        {
            AllItems = true;
            newGroup = GroupList.Any() ? GroupList.First().Item2 : null;
        }
        else
        {
            AllItems = false;
            newGroup = ((Tuple<string, string?, ImageSource>)e.AddedItems[0]).Item2;
        }
        
        // The grid is refiltered only when the group or the all-items mode actually changes.
        if (!Equals(newGroup, CurrentGroup) || wasAllItems != AllItems)
        {
            CurrentGroup = newGroup;
            Forms.Refresh(false, false);
        }
    }

    private void Forms_AfterRefresh(object? sender, AfterRefreshEventArgs args)
    {
        // With no master data there are no rows to group.
        if (Forms.MasterData == null)
            return;
        _refreshing = true;
        GroupList = new List<Tuple<string, string?, ImageSource>>()
        {
            new Tuple<string, string?, ImageSource>("All Items", null, Lucide.folder_kanban)
        };

        foreach (var row in Forms.MasterData.Rows)
        {
            // A blank or whitespace AppliesTo is listed as "Unassigned". Entries are deduplicated
            // by display text, so the first raw value seen for a name becomes that group's filter
            // value.
            var group = row.Get<DigitalForm, string>(x => x.AppliesTo);
            var display = CoreUtils.NotWhiteSpaceOr(group, "Unassigned");
            
            if (GroupList.All(x => !x.Item1.Equals(display)))
            {
                GroupList.Add(new Tuple<string, string?, ImageSource>(display, group, Lucide.file_text));
            }
        }
        
        // The sort key puts "0" before "All Items", "1" before "Unassigned" and "2" before the
        // rest. For example, "2Beta" sorts after "1Unassigned", and named groups stay in
        // alphabetical order.
        GroupList = GroupList.OrderBy(x => (x.Item1 == "All Items" ? "0" : x.Item1 == "Unassigned" ? "1" : "2") + x.Item1).ToList();
        Groups.ItemsSource = GroupList;
        Groups.Visibility = Visibility.Visible;
        
        // In group mode the search starts at 1, so a null CurrentGroup matches a group whose value
        // is null rather than the "All Items" entry at 0.
        var index = GroupList.FindIndex(AllItems ? 0 : 1, x => Equals(x.Item2, CurrentGroup));

        // The current group no longer exists, so the code falls back to "All Items". _refreshing
        // is cleared before refreshing, and the next pass finds index 0 and does not refresh
        // again.
        if (index == -1)
        {
            index = 0;
            CurrentGroup = null;
            Groups.SelectedIndex = 0;
            AllItems = true;
            _refreshing = false;
            Forms.Refresh(false, false);
        }
        else
        {
            Groups.SelectedIndex = index;
            AllItems = index == 0;
            _refreshing = false;
        }
    }

    private void Forms_OnCreateItem(object sender, object item)
    {
        if (item is not DigitalForm form)
            return;

        // New forms take the selected group, or an empty string under "All Items".
        form.AppliesTo = CurrentGroup ?? "";
    }

    private bool Forms_OnFilterRecord(CoreRow row)
    {
        if (!AllItems)
        {
            // Exact match of AppliesTo against the selected group's stored value.
            return Equals(row.Get<DigitalForm, string>(x => x.AppliesTo), CurrentGroup);
        }
        else
        {
            return true;
        }
    }

    private void DynamicSplitPanel_OnChanged(object sender, DynamicSplitPanelSettings e)
    {
        // Every split-panel change is saved. The layout and variable grids reload only when the
        // detail area is visible.
        DoSaveSettings();
        if (FormsSplitPanel.IsDetailVisible() )
        {
            Layouts.Refresh(false, true);
            Variables.Refresh(false, true);
        }
    }

    private void OnPropertyChanged([CallerMemberName] string property = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }
}
