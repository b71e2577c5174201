/*
 * A date picker control with a bindable nullable Date, and a view model whose commands change the
 * date or set the dialog result. Clear sets Date to null and Today sets it to today's date with no
 * time part. Select returns the view model itself as the result, while Cancel sets the result to
 * true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Components.DateSelector;

public partial class DateSelector: UserControl
{
    public DateSelector()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null, the default, means no date is chosen.
    /// </summary>
    public static readonly StyledProperty<DateTime?> DateProperty =
        AvaloniaProperty.Register<DateSelector, DateTime?>(nameof(Date), null);

    public DateTime? Date
    {
        get => GetValue(DateProperty);
        set => SetValue(DateProperty, value);
    }
}

public partial class DateSelectorViewModel
{

    public IRelayCommand CancelCommand { get; set; }
    public IRelayCommand ClearCommand { get; set; }
    
    public IRelayCommand TodayCommand { get; set; }
    public IRelayCommand SelectCommand { get; set; }

    public DateSelectorViewModel()
    {
        CancelCommand = new RelayCommand(() =>
        {
            DateSelectorResult = true;
        });
        ClearCommand = new RelayCommand(() =>
        {
            Date = null;
        });
        TodayCommand = new RelayCommand(() =>
        {
            Date = DateTime.Today;
        });
        SelectCommand = new RelayCommand(() =>
        {
            DateSelectorResult = this;
        });
    }
}
