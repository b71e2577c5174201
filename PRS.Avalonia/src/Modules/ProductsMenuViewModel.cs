/*
 * Presents a popup that lets the user pick product groups and closes with the chosen list. The
 * groups model loads groups through DataAccess. Each refresh reloads the groups and, if
 * SelectedGroups holds entries, marks loaded groups whose IDs appear there. GroupClicked adds a
 * group to SelectedGroups or removes it, based on its Selected flag. Confirm returns the groups
 * flagged Selected, and Cancel closes without passing a list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class ProductsMenuViewModel : PopupViewModel<List<ProductGroupShell>>, IAlignedPopup
{
    public HorizontalAlignment HorizontalAlignment => HorizontalAlignment.Stretch;
    public VerticalAlignment VerticalAlignment => VerticalAlignment.Center;
    
    public ProductsMenuViewModel() : base()
    {
        // The filter delegate loads only groups whose ID is not Guid.Empty.
        Groups = new (DataAccess, () => Filter<ProductGroup>.Where(x => x.ID).IsNotEqualTo(Guid.Empty));
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        await Groups.RefreshAsync(true);
        if (SelectedGroups.Any())
        {
            // Selection is matched by ID rather than by object reference, so it still applies to
            // group objects produced by the reload.
            var selected = SelectedGroups.Select(g => g.ID).ToHashSet();
            foreach (var group in Groups.Items)
            {
                group.Selected = selected.Contains(group.ID);
            }
        }
        
        return TimeSpan.Zero;
    }

    [ObservableProperty] private ProductGroupModel _groups;
    
    [ObservableProperty] private List<ProductGroupShell> _selectedGroups = new();
    
    [RelayCommand]
    private void GroupClicked(ProductGroupShell group)
    {
        if (group.Selected)
        {
            SelectedGroups.Add(group);
        }
        else
        {
            SelectedGroups.Remove(group);
        }
    }
    
    [RelayCommand]
    private void SelectAll()
    {
        // This changes only the flags and leaves SelectedGroups as it was.
        foreach (var group in Groups.Items)
        {
            group.Selected = true;
        }
    }
    
    [RelayCommand]
    private void ClearAll()
    {
        foreach (var group in Groups.Items)
        {
            group.Selected = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        Close();
    }

    [RelayCommand]
    private void Confirm()
    {
        // The result is built from the flags on the loaded items, not from SelectedGroups.
        var selectedGroups = Groups.Items.Where(g => g.Selected).ToList();
        Close(selectedGroups);
    }
}
