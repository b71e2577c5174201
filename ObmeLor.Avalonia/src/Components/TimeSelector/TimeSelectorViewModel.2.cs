/*
 * A time-picker view model holding the displayed time and the cancel, clear, now and select
 * commands. The commands have no default and stay null until they are assigned.
 */
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Components.TimeSelector;

public class TimeSelectorViewModel
{
    public TimeSpan TimeDisplay { get; set; }

    public IRelayCommand CancelCommand { get; set; }
    public IRelayCommand ClearCommand { get; set; }
    
    public IRelayCommand NowCommand { get; set; }
    public IRelayCommand SelectCommand { get; set; }
}
