/*
 * A button control whose only code member is a bindable async click command, which is null by
 * default.
 */
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Components;

public partial class DateSelectorButton: UserControl
{
    public DateSelectorButton()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// The command is stored for each button through Avalonia's property system.
    /// </summary>
    public static readonly StyledProperty<IAsyncRelayCommand?> ClickCommandProperty =
        AvaloniaProperty.Register<DateSelectorButton, IAsyncRelayCommand?>(nameof(ClickCommand), null);

    public IAsyncRelayCommand? ClickCommand
    {
        get => GetValue(ClickCommandProperty);
        set => SetValue(ClickCommandProperty, value);
    }
}
