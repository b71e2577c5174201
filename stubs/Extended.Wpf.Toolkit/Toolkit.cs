// Stand-in for Xceed.Wpf.Toolkit (Extended.Wpf.Toolkit, not served): DateTimePicker, TimePicker, IntegerUpDown and ColorPicker as text boxes whose text is the typed value.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.Primitives")]

namespace Xceed.Wpf.Toolkit.Primitives
{
    /// <summary>A text box holding a typed value; ValueChanged fires with the old and new value.</summary>
    public abstract class UpDownBase<T> : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(T), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<object>), typeof(UpDownBase<T>));

        public T Value { get => (T)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public bool ShowButtonSpinner { get; set; } = true;

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        private bool _updating;

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (UpDownBase<T>)d;
            box._updating = true;
            box.Text = box.ConvertValueToText();
            box._updating = false;
            box.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (!_updating && TryConvertTextToValue(Text, out var value))
                Value = value;
        }

        protected abstract string ConvertValueToText();
        protected abstract bool TryConvertTextToValue(string text, out T value);
    }
}

namespace Xceed.Wpf.Toolkit
{
    using Xceed.Wpf.Toolkit.Primitives;

    public enum DateTimeFormat { FullDateTime, LongDate, LongTime, MonthDay, RFC1123, ShortDate, ShortTime, SortableDateTime, UniversalSortableDateTime, YearMonth, Custom }

    public class DateTimeUpDown : UpDownBase<DateTime?>
    {
        public DateTimeFormat Format { get; set; } = DateTimeFormat.FullDateTime;
        public string FormatString { get; set; } = "";

        private string Pattern => Format switch
        {
            DateTimeFormat.Custom => FormatString,
            DateTimeFormat.LongDate => "D",
            DateTimeFormat.LongTime => "T",
            DateTimeFormat.MonthDay => "M",
            DateTimeFormat.RFC1123 => "R",
            DateTimeFormat.ShortDate => "d",
            DateTimeFormat.ShortTime => "t",
            DateTimeFormat.SortableDateTime => "s",
            DateTimeFormat.UniversalSortableDateTime => "u",
            DateTimeFormat.YearMonth => "Y",
            _ => "F"
        };

        protected override string ConvertValueToText() => Value?.ToString(Pattern, CultureInfo.CurrentCulture) ?? "";

        protected override bool TryConvertTextToValue(string text, out DateTime? value)
        {
            if (string.IsNullOrWhiteSpace(text)) { value = null; return true; }
            var ok = DateTime.TryParseExact(text, Pattern, CultureInfo.CurrentCulture, DateTimeStyles.None, out var v)
                     || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out v);
            value = ok ? v : null;
            return ok;
        }
    }

    /// <summary>A date text box with a calendar pop-up; the calendar's date is taken when the pop-up opens and closes through IsOpen.</summary>
    public class DateTimePicker : DateTimeUpDown
    {
        private readonly Popup _popup;

        public DateTimePicker()
        {
            _popup = new Popup { Child = new System.Windows.Controls.Calendar(), PlacementTarget = this, StaysOpen = false };
            _popup.Opened += Popup_Opened;
            _popup.Closed += (_, _) => IsOpen = false;
        }

        public CalendarMode CalendarDisplayMode { get; set; }
        public Visibility TimePickerVisibility { get; set; } = Visibility.Visible;
        public bool TimePickerShowButtonSpinner { get; set; } = true;
        public bool AutoCloseCalendar { get; set; }

        private bool _isOpen;
        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                if (_isOpen == value) return;
                var old = _isOpen;
                _isOpen = value;
                _popup.IsOpen = value;
                OnIsOpenChanged(old, value);
            }
        }

        protected virtual void Popup_Opened(object sender, EventArgs e)
        {
            if (_popup.Child is System.Windows.Controls.Calendar calendar)
            {
                calendar.DisplayMode = CalendarDisplayMode;
                calendar.SelectedDate = Value;
            }
        }

        protected virtual void OnIsOpenChanged(bool oldValue, bool newValue) { }
    }

    public class TimePicker : DateTimeUpDown
    {
        public TimePicker() { Format = DateTimeFormat.ShortTime; }
    }

    public class IntegerUpDown : UpDownBase<int?>
    {
        public int Minimum { get; set; } = int.MinValue;
        public int Maximum { get; set; } = int.MaxValue;
        protected override string ConvertValueToText() => Value?.ToString() ?? "";
        protected override bool TryConvertTextToValue(string text, out int? value)
        {
            var ok = int.TryParse(text, out var v);
            value = ok ? v : null;
            return ok || string.IsNullOrWhiteSpace(text);
        }
    }

    public class ColorPicker : ComboBox
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(nameof(SelectedColor), typeof(Color?), typeof(ColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public Color? SelectedColor { get => (Color?)GetValue(SelectedColorProperty); set => SetValue(SelectedColorProperty, value); }
        public event RoutedPropertyChangedEventHandler<Color?>? SelectedColorChanged;
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == SelectedColorProperty)
                SelectedColorChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<Color?>((Color?)e.OldValue, (Color?)e.NewValue));
        }
    }
}

// A namespace a caller imports without using a type from it: it holds one internal marker so it exists.
namespace Xceed.Wpf.Toolkit.PropertyGrid.Editors { internal static class NamespaceMarker { } }
namespace Xceed.Wpf.Toolkit.Core.Input { internal static class NamespaceMarker { } }
namespace Xceed.Wpf.Toolkit.Core.Utilities { internal static class NamespaceMarker { } }
