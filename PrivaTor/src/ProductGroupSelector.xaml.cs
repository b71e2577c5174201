/*
 * Lets the user tick product groups from a lookup list and reports the choice as an array of group
 * IDs, where a lone FullGuid stands for every group. Setup queries the groups and builds the
 * checklist entries. The Selection property, the check handler and the All/None button all read or
 * write the ticked entries, and GetGroupData uses the same IDs to pick rows from the loaded table.
 * Code-driven changes run under an EventSuppressor, so the check handler ignores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using Syncfusion.Windows.Tools.Controls;

namespace PrivaTor;

public class ProductGroupSelectorData
{
    public Guid[] Groups { get; set; }

    public ProductGroupSelectorData(Guid[] groups)
    {
        Groups = groups;
    }

    /// <summary>
    /// The default selection means every group.
    /// </summary>
    public ProductGroupSelectorData() : this(new[] { CoreUtils.FullGuid })
    {
    }
}

public class ProductGroupSelectorSettings
{
}

public class ProductGroupSelectorSettingsChangedArgs : EventArgs
{
    public ProductGroupSelectorSettings Settings { get; private set; }

    public ProductGroupSelectorSettingsChangedArgs(ProductGroupSelectorSettings settings)
    {
        Settings = settings;
    }
}

public class ProductGroupSelectorSelectionChangedArgs : EventArgs
{
    public ProductGroupSelectorData Selection { get; private set; }

    public ProductGroupSelectorSelectionChangedArgs(ProductGroupSelectorData selection)
    {
        Selection = selection;
    }
}

public partial class ProductGroupSelector
{
    public ProductGroupSelectorSettings Settings { get; set; }
    public event ProductGroupSelectorSettingsChanged SettingsChanged;
    public event ProductGroupSelectorSelectionChanged SelectionChanged;

    private void UpdateSettings()
    {
    }

    public ProductGroupSelector()
    {
        Settings = new ProductGroupSelectorSettings();

        using (new EventSuppressor(Suppress.This))
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Group rows loaded by Setup and filtered by GetGroupData.
    /// </summary>
    private CoreTable _productgroups;

    private class ListEntry
    {
        public Guid Key { get; set; }
        public string Value { get; set; }
    }

    public void Setup()
    {
        using (new EventSuppressor(Suppress.This))
        {
            var multiQuery = new MultiQuery();

            // Fetches only ID, Code and Description, sorted by Code, using the lookup filter
            // defined for ProductGroup.
            multiQuery.Add<ProductGroup>(
                LookupFactory.DefineFilter<ProductGroup>(),
                Columns.None<ProductGroup>()
                    .Add<Guid>(x => x.ID)
                    .Add<string>(x => x.Code)
                    .Add<string>(x => x.Description),
                new SortOrder<ProductGroup>(x => x.Code));
            multiQuery.Query();

            _productgroups = multiQuery.Get<ProductGroup>();

            // Each entry shows "Code: Description" and keeps the group ID as its key.
            SelectedGroups.ItemsSource = _productgroups.Rows.Select(r => new ListEntry()
            {
                Key = r.Get<ProductGroup, Guid>(c => c.ID),
                Value = $"{r.Get<ProductGroup, string>(c => c.Code)}: {r.Get<ProductGroup, string>(c => c.Description)}"
            }).ToArray();
        }
    }

    /// <summary>
    /// Returns all grouping data, unless AllGroups is selected
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="transform"></param>
    /// <returns></returns>
    public T[] GetGroupData<T>(Func<CoreRow, T> transform)
    {
        // A FullGuid in the selection lets every loaded row through, and an empty selection
        // returns an empty array. This relies on Setup having filled _productgroups.
        var list = new List<T>();
        var groups = GetSelectedGroups();
        foreach (var r in _productgroups.Rows.Where(
                     r => CoreUtils.Contains(groups, CoreUtils.FullGuid)
                          || CoreUtils.Contains(groups, r.Get<ProductGroup, Guid>(c => c.ID))))
        {
            list.Add(transform(r));
        }

        return list.ToArray();
    }


    private Guid[] GetSelectedGroups()
    {
        // A full selection collapses to FullGuid: with 4 groups all ticked this returns
        // [FullGuid], and with 2 ticked it returns those 2 keys. An empty list also counts as
        // full, since 0 equals 0.
        if (SelectedGroups.SelectedItems.Count != SelectedGroups.Items.Count)
        {
            return SelectedGroups.SelectedItems.OfType<ListEntry>().Select(x => x.Key).ToArray();
        }
        else
        {
            return new Guid[] { CoreUtils.FullGuid };
        }
    }


    public ProductGroupSelectorData Selection
    {
        get => GetSelectionData();
        set => SelectData(value);
    }

    private ProductGroupSelectorData GetSelectionData()
    {
        return new ProductGroupSelectorData(
            GetSelectedGroups()
        );
    }

    private void SelectData(ProductGroupSelectorData selection)
    {
        using (new EventSuppressor(Suppress.This))
        {
            // Matches against the entries Setup created, so Setup must run first; FullGuid ticks
            // them all. Neither the SelectAll label nor SelectionChanged is updated here.
            var data = SelectedGroups.Items.OfType<ListEntry>().Where(x =>
                CoreUtils.Contains(selection.Groups, CoreUtils.FullGuid) ||
                CoreUtils.Contains(selection.Groups, x.Key));

            SelectedGroups.SelectedItems.Clear();
            foreach (var p in data)
            {
                SelectedGroups.SelectedItems.Add(p);
            }
        }
    }

    private enum Suppress
    {
        This
    }

    private void SelectedGroups_OnItemChecked(object sender, ItemCheckedEventArgs e)
    {
        // Skips checks made by SelectData and SelectAll_OnClick.
        if (EventSuppressor.IsSet(Suppress.This)) return;

        UpdateSettings();
        SelectionChanged?.Invoke(this, new ProductGroupSelectorSelectionChangedArgs(GetSelectionData()));
    }

    private void SelectAll_OnClick(object sender, RoutedEventArgs e)
    {
        using (new EventSuppressor(Suppress.This))
        {
            var selected = SelectedGroups.SelectedItems.OfType<ListEntry>().Select(x => x.Key).ToArray();
            var data = SelectedGroups.Items.OfType<ListEntry>().ToArray();

            // Counts decide the branch. All ticked clears the list, which GetSelectionData then
            // reports as an empty array. Otherwise the rest are ticked and the event carries
            // [FullGuid].
            if (data.Length == selected.Length)
            {
                SelectedGroups.SelectedItems.Clear();
                SelectAll.Content = "All";
            }
            else
            {
                foreach (var p in data.Where(p => !CoreUtils.Contains(selected, p.Key)))
                {
                    SelectedGroups.SelectedItems.Add(p);
                }

                SelectAll.Content = "None";
            }

            UpdateSettings();
            SelectionChanged?.Invoke(this, new ProductGroupSelectorSelectionChangedArgs(GetSelectionData()));
        }
    }
}
