/*
 * A bindable module model with title, description, alert text, an SVG image, enabled and visible
 * flags that both start true, and a tap command, each generated as an observable property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Avalonia.Svg.Skia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Components;

public partial class AvaloniaModule: ObservableObject
{
    
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the PropertyChanged event declared here, which hides the inherited one, then lets the
    /// base class raise its own event.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        PropertyChanged?.Invoke(this, e);
        base.OnPropertyChanged(e);
    }

    [ObservableProperty]
    private string? _alert;

    
    [ObservableProperty]
    private string? _description;
    
    [ObservableProperty]
    private SvgImage? _image;
    
    [ObservableProperty]
    private bool? _isEnabled = true;
    
    
    [ObservableProperty]
    private bool? _isVisible = true;
    
    [ObservableProperty]
    private RelayCommand? _tapCommand;

    [ObservableProperty]
    private string? _title;


}
