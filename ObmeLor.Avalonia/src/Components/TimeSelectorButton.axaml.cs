/*
 * A button control whose only code member is one bindable async click command, which is null until
 * it is bound or set.
 */
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Components;

public partial class TimeSelectorButton: UserControl
{
    public TimeSelectorButton()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// The command is stored for each button through Avalonia's property system.
    /// </summary>
    public static readonly StyledProperty<IAsyncRelayCommand?> ClickCommandProperty =
        AvaloniaProperty.Register<TimeSelectorButton, IAsyncRelayCommand?>(nameof(ClickCommand), null);

    public IAsyncRelayCommand? ClickCommand
    {
        get => GetValue(ClickCommandProperty);
        set => SetValue(ClickCommandProperty, value);
    }
}
