/*
 * Lets the user pick equipment through a group combo box, a checkable group list shown only in
 * multiple-groups mode and a checkable equipment list, then passes the chosen rows with their
 * group image and activities to a caller's transform. Setup loads equipment, activities and
 * groups, attaches a thumbnail to each group, and builds the arrays that later steps filter in
 * memory. A combo change runs LoadGroups, which then runs LoadEquipment to rebuild the equipment
 * list with every entry checked. Guid.Empty means all equipment, FullGuid means multiple groups or
 * all items checked, and the handlers do nothing while Suppress.This is set. Job selector data and
 * event argument types follow.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;
using PRS.Shared;
using Syncfusion.Windows.Tools.Controls;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor;

public partial class EquipmentSelector : UserControl
{

    /// <summary>
    /// Equipment rows from Setup, filtered in GetEquipmentData.
    /// </summary>
    private CoreTable _equipment;
    /// <summary>
    /// Every activity row. GetEquipmentData picks each item's activities by matching Equipment.ID.
    /// </summary>
    private CoreTable _activities;

    /// <summary>
    /// Real groups with their images. The same objects sit in the Groups combo box and are selected
    /// by reference in LoadGroups.
    /// </summary>
    private ListEntry[] _groups;
    /// <summary>
    /// Holds (group ID, equipment ID, description, image) tuples, plus a Guid.Empty-keyed copy of
    /// every item so that All Equipment matches everything.
    /// </summary>
    private Tuple<Guid, Guid, string, ImageSource>[] _equipmentgroups;

    public EquipmentSelectorSettings Settings { get; set; }
    
    public event EquipmentSelectorSettingsChanged SettingsChanged;
    public event EquipmentSelectorSelectionChanged SelectionChanged;

    /// <summary>
    /// An item passes when its group is selected and every listed item is checked, or when the item
    /// itself is checked. The image comes from the item's group entry and is null when that group
    /// was not loaded; the activity array may be empty.
    /// </summary>
    public T[] GetEquipmentData<T>(Func<CoreRow, ImageSource, EquipmentActivity[], T> transform)
    {
        List<T> results = new List<T>();
        
        var selgrps = GetSelectedGroups();
        var seleq = GetSelectedEquipment();
        
        var eqids = _equipmentgroups
            .Where(x => selgrps.Contains(x.Item1) && seleq.Contains(CoreUtils.FullGuid)
                     || seleq.Contains(x.Item2)
            ).Select(x => x.Item2).Distinct().ToArray();

        foreach (var row in _equipment.Rows.Where(r => eqids.Contains(r.Get((Equipment p) => p.ID))))
        {
            var acts = _activities.Rows
                .Where(r => r.Get((EquipmentActivity p) => p.Equipment.ID) == row.Get((Equipment p) => p.ID))
                .Select(r => r.ToObject<EquipmentActivity>())
                .ToArray();

            results.Add(transform.Invoke(row,
                _groups.FirstOrDefault(x => x.Key == row.Get((Equipment p) => p.Group.ID))?.Image,
                acts
            ));
        }
        return results.ToArray();
    }
    
    public EquipmentSelector()
    {
        Settings = new EquipmentSelectorSettings();
        
        using(new EventSuppressor(Suppress.This))
        {
            InitializeComponent();
        }
    }

    private enum Suppress
    {
        This,
    }

    public void Setup()
    {
        using (new EventSuppressor(Suppress.This))
        {
            // Equipment uses its lookup filter with default columns, activities are queried
            // without a filter, and groups use their lookup filter.
            var multipleQuery = Client.QueryMultiple(new KeyedQueryDef<Equipment>(LookupFactory.DefineFilter<Equipment>(),null,null,null),
                new KeyedQueryDef<EquipmentActivity>(),
                new KeyedQueryDef<EquipmentGroup>(LookupFactory.DefineFilter<EquipmentGroup>())
            );

            _equipment = multipleQuery.Get<Equipment>();
            _activities = multipleQuery.Get<EquipmentActivity>();
            
            var equipmentGroups = multipleQuery.Get<EquipmentGroup>();

            _groups = equipmentGroups.Rows.Select(r => new ListEntry(r.Get((EquipmentGroup c) => c.ID), r.Get((Team c) => c.Name))).ToArray();
            
            GroupList.ItemsSource = _groups;

            // Fetches only distinct, non-empty thumbnail IDs, and skips the document load when
            // there are none.
            var docids = equipmentGroups.Rows.Select(r => r.Get((EquipmentGroup c) => c.Thumbnail.ID))
                .Distinct().Where(x => x != Guid.Empty)
                .ToArray();

            var thumbs = docids.Any()
                ? new Client<Document>().Load(Filter<Document>.Where(x => x.ID).InList(docids)) 
                : [];

            foreach (var row in equipmentGroups.Rows)
            {
                var doc = thumbs.FirstOrDefault(x => x.ID.Equals(row.Get((EquipmentGroup c) => c.Thumbnail.ID)));
                
                var grp = _groups
                    .FirstOrDefault(x => x.Key == row.Get((EquipmentGroup c) => c.ID));
                
                if (grp != null)
                {
                    // A group with no thumbnail document, or whose data ImageUtils.LoadImage does
                    // not turn into an image, gets the truck icon instead.
                    grp.Image = (doc != null ? ImageUtils.LoadImage(doc.Data) : null) ?? Lucide.truck;
                }
            }
            
            // The combo offers All Equipment (Guid.Empty) first and Multiple Groups
            // (CoreUtils.FullGuid) last, around the real groups.
            ObservableCollection<ListEntry> grps = new ObservableCollection<ListEntry>()
                { new ListEntry(Guid.Empty, "All Equipment", Lucide.truck) };
            foreach (var grp in _groups)
                grps.Add(grp);
            grps.Add(new ListEntry(CoreUtils.FullGuid, "Multiple Groups", Lucide.truck));
            
            Groups.ItemsSource = grps;

            // Items in a group carry that group's image, while the Guid.Empty copies all carry the
            // truck icon.
            _equipmentgroups = _equipment.Rows.Select(row =>
                new Tuple<Guid, Guid, string, ImageSource>(
                    row.Get((Equipment c) => c.Group.ID),
                    row.Get((Equipment c) => c.ID),
                    row.Get((Equipment c) => c.Description),
                    _groups.FirstOrDefault(x => x.Key == row.Get((Equipment c) => c.Group.ID))?.Image
                )).Union(_equipment.Rows.Select(row =>
                new Tuple<Guid, Guid, string, ImageSource>(
                    Guid.Empty,
                    row.Get((Equipment c) => c.ID),
                    row.Get((Equipment c) => c.Description),
                    Lucide.truck
                ))).ToArray();
            
            // Starts in All Equipment mode under suppression, so TeamsSelectionChanged does not
            // act on this assignment.
            Groups.SelectedValue = Guid.Empty;
        }
    }
    
    /// <summary>
    /// Saves the group list height only in multiple-groups mode. A difference under one pixel is
    /// ignored, and SettingsChanged is raised only outside suppressed scopes.
    /// </summary>
    private void UpdateSettings()
    {
        bool changed = false;
        if (GetSelectedGroups().Contains(CoreUtils.FullGuid))
        {
            if (Math.Abs(Settings.SplitPosition - GroupListRow.Height.Value) >= 1)
            {
                changed = true;
                Settings.SplitPosition = GroupListRow.Height.Value;
            }
        }
        if (changed && !EventSuppressor.IsSet(Suppress.This))
        {
            SettingsChanged?.Invoke(this, new EquipmentSelectorSettingsChangedArgs(Settings));
        }
    }
    
    /// <summary>
    /// Returns the combo value alone, or FullGuid followed by the checked group keys in
    /// multiple-groups mode; LoadGroups relies on FullGuid coming first. A null combo value counts
    /// as Guid.Empty.
    /// </summary>
    private Guid[] GetSelectedGroups()
    {
        var groupid = Groups.SelectedValue != null ? (Guid)Groups.SelectedValue : Guid.Empty;

        if (groupid == CoreUtils.FullGuid)
        {
            return GroupList.SelectedItems.OfType<ListEntry>().Select(x => x.Key).Prepend(groupid).ToArray();
        }
        else
        {
            return [groupid];
        }
    }
    
    /// <summary>
    /// Returns the checked keys, or FullGuid alone when every listed item is checked. With nothing
    /// checked in a non-empty list, it returns an empty array.
    /// </summary>
    private Guid[] GetSelectedEquipment()
    {
        if (SelectedEquipment.SelectedItems.Count != SelectedEquipment.Items.Count)
        {
            return SelectedEquipment.SelectedItems.OfType<ListEntry>().Select(x => x.Key).ToArray();
        }
        else
        {
            return [CoreUtils.FullGuid];
        }
    }

    public EquipmentSelectorData Selection
    {
        get { return GetSelectionData(); }
        set { SelectEquipment(value); }
    }
    
    private EquipmentSelectorData GetSelectionData()
    {
        return new EquipmentSelectorData(GetSelectedGroups(), GetSelectedEquipment());
    }
    

    /// <summary>
    /// Sets the combo first so LoadGroups rebuilds both lists with every item checked, then narrows
    /// the checks to the requested IDs unless the request contains FullGuid.
    /// </summary>
    private void SelectEquipment(EquipmentSelectorData selection)
    {
        using (new EventSuppressor(Suppress.This))
        {
            Groups.SelectedValue = selection.Groups.Contains(CoreUtils.FullGuid)
                ? CoreUtils.FullGuid
                : selection.Groups.FirstOrDefault();
            
            LoadGroups(selection.Groups);

            var members = ((ObservableCollection<ListEntry>)SelectedEquipment.ItemsSource).Where(x =>
                selection.Equipment.Contains(CoreUtils.FullGuid) || selection.Equipment.Contains(x.Key));
            
            SelectedEquipment.SelectedItems.Clear();
            
            foreach (var member in members)
                SelectedEquipment.SelectedItems.Add(member);
        }
    }
    
    /// <summary>
    /// Image is set only on group entries; equipment entries built in LoadEquipment leave it null.
    /// </summary>
    private class ListEntry
    {
        public Guid Key { get; set; }
        
        public string Value { get; set; }
        
        public ImageSource Image { get; set; }

        public ListEntry(Guid key, string value, ImageSource image = null)
        {
            Key = key;
            Value = value;
            Image = image;
        }
    }
    
    /// <summary>
    /// Multiple-groups mode shows the group list at the saved split height with a 4-pixel splitter,
    /// checks the requested groups, and loads equipment for them without the leading FullGuid. Any
    /// other value hides both rows and loads that one group.
    /// </summary>
    private void LoadGroups(Guid[] groupids)
    {
        using (new EventSuppressor(Suppress.This))
        {
            var groupid = groupids.FirstOrDefault();

            if (groupid == CoreUtils.FullGuid)
            {
                GroupListRow.Height = new GridLength(Settings.SplitPosition, GridUnitType.Pixel);
                GroupListSplitterRow.Height = new GridLength(4, GridUnitType.Pixel);
                var grps = new ObservableCollection<object>(_groups.Where(x => groupids.Contains(x.Key)));
                GroupList.SelectedItems = grps;
                LoadEquipment(groupids.Skip(1).ToArray());
                
            }
            else
            {
                GroupListRow.Height = new GridLength(0, GridUnitType.Pixel);
                GroupListSplitterRow.Height = new GridLength(0, GridUnitType.Pixel);
                LoadEquipment(new [] { groupid });
            }
        }
    }
    
    private void LoadEquipment(Guid[] teamids)
    {
        using (new EventSuppressor(Suppress.This))
        {
            // Items are sorted by description, and the whole list starts checked, which
            // GetSelectedEquipment reports as FullGuid.
            var teamList = _equipmentgroups
                .Where(x => teamids.Contains(x.Item1))
                .OrderBy(x => x.Item3)
                .Select(x => new ListEntry(x.Item2, x.Item3))
                .Distinct()
                .ToArray();

            SelectedEquipment.ItemsSource = new ObservableCollection<ListEntry>(teamList);
            SelectedEquipment.SelectedItems = new ObservableCollection<object>(teamList);
        }
    }
    
    /// <summary>
    /// Returns the equipment list to All Equipment and checks only the item with the given ID. An
    /// unknown ID leaves every item checked.
    /// </summary>
    public void SelectEmployee(Guid employeeid)
    {
        using (new EventSuppressor(Suppress.This))
        {
            LoadGroups([Guid.Empty]);
            if (SelectedEquipment.ItemsSource is ObservableCollection<ListEntry> lst)
            {
                var emp = lst.FirstOrDefault(x => x.Key == employeeid);
                if (emp != null)
                {
                    SelectedEquipment.SelectedItems = new ObservableCollection<object>() { emp };
                }
            }
        }
    }

    /// <summary>
    /// User changes reload the lists in a suppressed scope. Settings and SelectionChanged follow
    /// after that scope ends, so they are not suppressed.
    /// </summary>
    private void TeamsSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This)) return;

        using (new EventSuppressor(Suppress.This))
        {
            LoadGroups(GetSelectedGroups());
        }
        UpdateSettings();
        SelectionChanged?.Invoke(this, new EquipmentSelectorSelectionChangedArgs(GetSelectionData()));
    }

    /// <summary>
    /// A group check reloads only the equipment list for the checked groups.
    /// </summary>
    private void SelectedGroups_ItemChecked(object sender, ItemCheckedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This)) return;

        using (new EventSuppressor(Suppress.This))
        {
            LoadEquipment(GetSelectedGroups());
        }
        UpdateSettings();
        SelectionChanged?.Invoke(this, new EquipmentSelectorSelectionChangedArgs(GetSelectionData()));
    }

    /// <summary>
    /// Equipment checks rebuild no list, so only the settings and the selection event are updated.
    /// </summary>
    private void SelectedEquipment_OnItemChecked(object sender, ItemCheckedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This)) return;
        
        UpdateSettings();
        SelectionChanged?.Invoke(this, new EquipmentSelectorSelectionChangedArgs(GetSelectionData()));
    }

    /// <summary>
    /// Splitter drags resize the group list, and UpdateSettings decides whether to save the new
    /// height.
    /// </summary>
    private void SelectedGroups_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This)) return;
        
        UpdateSettings();
    }
}

public class JobSelectorData
{
    public string Filter { get; set; }
    public Guid[] Jobs { get; set; }
    public JobSelectorData(string filter, Guid[] jobs)
    {
        Filter = filter;
        Jobs = jobs;
    }

    /// <summary>
    /// The default selection has an empty filter and FullGuid, the value these selectors use for
    /// all items.
    /// </summary>
    public JobSelectorData() : this("", [CoreUtils.FullGuid] )
    {
        
    }
}

public class JobSelectorSettings
{

}

public class JobSelectorSettingsChangedArgs : EventArgs
{
    public JobSelectorSettings Settings { get; private set; }
    public JobSelectorSettingsChangedArgs(JobSelectorSettings settings)
    {
        Settings = settings;
    }
}

public class JobSelectorSelectionChangedArgs : EventArgs
{
    public JobSelectorData Selection { get; private set; }
    public JobSelectorSelectionChangedArgs(JobSelectorData selection)
    {
        Selection = selection;
    }
}
