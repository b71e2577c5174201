/*
 * Builds a checklist of equipment groups, led by a "Job Locations" entry whose ID is
 * CoreUtils.FullGuid, and keeps SelectedItems in step with each entry's Selected flag. OnRefresh
 * reloads the groups, then on the UI thread rebuilds Items, pre-checking entries whose IDs are
 * already in SelectedItems, and subscribes to each entry's PropertyChanged. Ticking an entry,
 * ClearAll and SelectAll update the set and raise OnChanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using DynamicData;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class EquipmentMapsMenuViewModel : PopupViewModel
{
    public EquipmentMapsMenuViewModel()
    {
        EquipmentGroups = new EquipmentGroupModel(ViewModelBase.DataAccess, () => LookupFactory.DefineFilter<EquipmentGroup>());
    }

    public event EventHandler? OnChanged;
    
    [ObservableProperty]
    public HashSet<Guid> _selectedItems = new();
    
    [ObservableProperty]
    private ObservableCollection<EquipmentMapsMenuItem> _items = new();
    
    protected override async Task<TimeSpan> OnRefresh()
    {
        await EquipmentGroups.RefreshAsync(false);
        
        Dispatcher.UIThread.Invoke(() =>
        {
            Items.Clear();
            // The prepended entry comes first and shares the ID set with the groups.
            Items.AddRange(EquipmentGroups.Items.Select(x => new EquipmentMapsMenuItem(x.ID, x.Description, SelectedItems.Contains(x.ID))).Prepend(new EquipmentMapsMenuItem(CoreUtils.FullGuid, "Job Locations", SelectedItems.Contains(CoreUtils.FullGuid))));
            
            foreach (var item in Items)
            {
                item.PropertyChanged += Item_PropertyChanged;
            }
        });

        return TimeSpan.Zero;
    }

    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not EquipmentMapsMenuItem mapsItem)
        {
            return;
        }

        // Only Selected changes touch the set; each one raises OnChanged.
        if (e.PropertyName == nameof(mapsItem.Selected))
        {
            if (mapsItem.Selected)
            {
                SelectedItems.Add(mapsItem.ID);
            }
            else
            {
                SelectedItems.Remove(mapsItem.ID);
            }
            DoChanged();
        }
    }

    [ObservableProperty] 
    private EquipmentGroupModel _equipmentGroups;

    [RelayCommand]
    private void ClearAll()
    {
        // Clearing first means later Remove calls for these items find nothing.
        SelectedItems.Clear();
        foreach (var item in Items)
        {
            item.Selected = false;
        }
        DoChanged();
    }

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var item in Items)
        {
            item.Selected = true;
            // The set ignores duplicates, so this is harmless if the ID is already present.
            SelectedItems.Add(item.ID);
        }
        DoChanged();
    }
    
    private void DoChanged()
    {
        OnChanged?.Invoke(this, EventArgs.Empty);
    }
}
