/*
 * A tappable menu-entry control with a bindable tap command, context menu, visibility and image,
 * plus a collection of such entries that raises property-change notifications. All four values are
 * Avalonia styled properties, so XAML bindings and styles can set them. The collection's
 * OnSelectionChanged is an empty hook that subclasses can override.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia.Dialogs;

namespace ObmeLor.Avalonia.Components;

public partial class AvaloniaMenuItem: UserControl
{
    public AvaloniaMenuItem()
    {
        InitializeComponent();
    }

    public static readonly StyledProperty<RelayCommand?> TapCommandProperty =
        AvaloniaProperty.Register<AvaloniaMenuItem, RelayCommand?>(nameof(TapCommand));

    public RelayCommand? TapCommand
    {
        get => GetValue(TapCommandProperty);
        set => SetValue(TapCommandProperty, value);
    }

    public static readonly StyledProperty<ContextMenu?> ContextMenuProperty =
        AvaloniaProperty.Register<AvaloniaMenuItem, ContextMenu?>(nameof(ContextMenu));

    public ContextMenu? ContextMenu
    {
        get => GetValue(ContextMenuProperty);
        set => SetValue(ContextMenuProperty, value);
    }
    
    /// <summary>
    /// Registered under the name IsVisible with a default of true. The wrapper below hides the
    /// IsVisible inherited from the base control.
    /// </summary>
    public static readonly StyledProperty<bool> IsVisibleProperty =
        AvaloniaProperty.Register<AvaloniaMenuItem, bool>(nameof(IsVisible), true);

    public bool IsVisible
    {
        get => GetValue(IsVisibleProperty);
        set => SetValue(IsVisibleProperty, value);
    }
    
    public static readonly StyledProperty<IImage?> ImageProperty =
        AvaloniaProperty.Register<AvaloniaMenuItem, IImage?>(nameof(Image));

    public IImage? Image
    {
        get => GetValue(ImageProperty);
        set => SetValue(ImageProperty, value);
    }
}

public class AvaloniaMenuItemCollection: INotifyPropertyChanged
{
    public ObservableCollection<AvaloniaMenuItem> Items { get; set; } = new();
        
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// With no argument, CallerMemberName supplies the caller's name; for example, a call from a
    /// setter of Items would report "Items".
    /// </summary>
    protected void Notify([CallerMemberName] string property = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }
    public virtual void OnSelectionChanged() { }
}
