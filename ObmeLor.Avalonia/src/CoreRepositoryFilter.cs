/*
 * Holds a named, selectable filter as an observable object, plus settings that store the selected
 * filter's name.
 */
using System;

using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Configuration;

namespace ObmeLor.Avalonia;

public partial class CoreRepositoryFilter: ObservableObject
{

    [ObservableProperty]
    private string? _name = null;
    
    [ObservableProperty]
    private string? _filter = null;
    
    [ObservableProperty] 
    private bool _selected = false;
    
    public override string ToString()
    {
        // A null name shows as an empty string.
        return Name ?? "";
    }
}

public class CoreRepositoryFilterSettings: IUserConfigurationSettings
{
    public String? SelectedFilterName { get; set; }
}
