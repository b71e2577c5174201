/*
 * Shows a chosen time of day and lets the user pick a new one in a popup. Clicking runs the
 * generated Click command, which opens the time-selector popup seeded with the current Time and
 * writes the result back. A class handler on TimeProperty then raises TimeChanged for each change,
 * whether it comes from the popup, from code or from a binding.
 */
using System;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Components;

public class TimeSelectorTimeChangedEventArgs
{
    public TimeSelectorTimeChangedEventArgs(TimeSpan? oldTime, TimeSpan? newTime)
    {
        OldTime = oldTime;
        NewTime = newTime;
    }

    public TimeSpan? OldTime { get; set; }
    public TimeSpan? NewTime { get; set; }
}

public partial class TimeSelectorButton : TemplatedControl
{   
    public static readonly StyledProperty<string> PromptProperty
        = AvaloniaProperty.Register<TimeSelectorButton, string>(nameof(Prompt));
    
    public static readonly StyledProperty<string> PrefixProperty
        = AvaloniaProperty.Register<TimeSelectorButton, string>(nameof(Prefix));
    
    public static readonly StyledProperty<string> FormatProperty
        = AvaloniaProperty.Register<TimeSelectorButton, string>(nameof(Format));

    /// <summary>
    /// Nullable: null means no time is chosen, and the formatter also treats TimeSpan.MinValue as
    /// empty.
    /// </summary>
    public static readonly StyledProperty<TimeSpan?> TimeProperty =
        AvaloniaProperty.Register<TimeSelectorButton, TimeSpan?>(nameof(Time),
            defaultBindingMode: global::Avalonia.Data.BindingMode.TwoWay);

    public string Prompt
    {
        get => GetValue(PromptProperty);
        set => SetValue(PromptProperty, value);
    }
    
    public string Prefix
    {
        get => GetValue(PrefixProperty);
        set => SetValue(PrefixProperty, value);
    }
    
    public string Format
    {
        get => GetValue(FormatProperty);
        set => SetValue(FormatProperty, value);
    }

    public TimeSpan? Time
    {
        get => GetValue(TimeProperty);
        set => SetValue(TimeProperty, value);
    }

    public event EventHandler<TimeSelectorTimeChangedEventArgs>? TimeChanged;

    /// <summary>
    /// Registered once for the type in the static constructor, so the handler covers every instance
    /// without subscribing per instance.
    /// </summary>
    static TimeSelectorButton()
    {
        TimeProperty.Changed.AddClassHandler<TimeSelectorButton>(TimeProperty_Changed); 
    }

    private static void TimeProperty_Changed(TimeSelectorButton button, AvaloniaPropertyChangedEventArgs args)
    {
        // Old and new values arrive as object; anything that is not a TimeSpan, such as null, is
        // passed on as null.
        button.TimeChanged?.Invoke(button, new TimeSelectorTimeChangedEventArgs(args.OldValue is TimeSpan oldTime ? oldTime : null, args.NewValue is TimeSpan newTime ? newTime : null));
    }

    [RelayCommand]
    private async Task Click()
    {
        var result = await Navigation.Popup<Components.TimeSelector.TimeSelectorViewModel, TimeSpan?>(viewModel =>
            {
                viewModel.Time = Time;
            }, canTapAway: true
        );
        
        // A null result leaves Time unchanged; TimeSpan.MinValue from the popup clears Time to
        // null, and any other value replaces it.
        if (result.HasValue)
        {
            Time = result.Value == TimeSpan.MinValue ? null : result.Value;
        }
    }
}
