using System;
using System.Globalization;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;

using CommunityToolkit.Mvvm.Input;

using ObmeLor.Core;

namespace ObmeLor.Avalonia.Components;

/// <summary>
/// Null on either side means no date was set.
/// </summary>
public class DateSelectorDateChangedEventArgs(DateTime? oldDate, DateTime? newDate)
{
    public DateTime? OldDate { get; } = oldDate;
    public DateTime? NewDate { get; } = newDate;
}

/// <summary>
/// A button showing its date, or its prompt while it has none, that picks the date in a popup; it
/// works as TimeSelectorButton does for a time.
/// </summary>
public partial class DateSelectorButton : TemplatedControl
{
    public static readonly StyledProperty<string> PromptProperty
        = AvaloniaProperty.Register<DateSelectorButton, string>(nameof(Prompt));

    public static readonly StyledProperty<string> PrefixProperty
        = AvaloniaProperty.Register<DateSelectorButton, string>(nameof(Prefix));

    public static readonly StyledProperty<string> FormatProperty
        = AvaloniaProperty.Register<DateSelectorButton, string>(nameof(Format));

    public static readonly StyledProperty<DateTime?> DateProperty =
        AvaloniaProperty.Register<DateSelectorButton, DateTime?>(nameof(Date),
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

    public DateTime? Date
    {
        get => GetValue(DateProperty);
        set => SetValue(DateProperty, value);
    }

    public event EventHandler<DateSelectorDateChangedEventArgs>? DateChanged;

    static DateSelectorButton()
    {
        DateProperty.Changed.AddClassHandler<DateSelectorButton>((button, args) =>
            button.DateChanged?.Invoke(button, new DateSelectorDateChangedEventArgs(
                args.OldValue as DateTime?, args.NewValue as DateTime?)));
    }

    [RelayCommand]
    private async Task Click()
    {
        var result = await Navigation.Popup<DateSelector.DateSelectorViewModel, DateTime?>(
            viewModel => viewModel.Date = Date);

        // DateTime.MinValue is the popup's way to clear the date; null means it was dismissed.
        if (result.HasValue)
            Date = result.Value == DateTime.MinValue ? null : result.Value;
    }
}

/// <summary>
/// The text of a DateSelectorButton, from its date and then the button itself: the prefix and the
/// date in the button's format, or the prompt while there is no date.
/// </summary>
public class DateSelectorDateFormatter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values[1] is not DateSelectorButton button)
            return null;
        if (values[0] is DateTime date && date != DateTime.MinValue)
            return string.Format("{0} {1:" + button.Format.NotWhiteSpaceOr("dd MMM yyyy") + "}", button.Prefix, date).Trim();
        return button.Prompt.NotWhiteSpaceOr("Select Date");
    }
}
