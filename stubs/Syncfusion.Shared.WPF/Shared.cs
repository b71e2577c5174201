// Stand-in for Syncfusion.Windows.Shared (Syncfusion.Shared.WPF, paid and not served): the editors, button, window and command the program uses, built on WPF's own controls.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Shared")]
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Tools.Controls")]
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows")]

namespace Syncfusion.Windows.Shared
{
    /// <summary>A text box whose text is a typed value; ValueChanged fires when it changes.</summary>
    public abstract class EditorBase<TValue> : TextBox where TValue : struct
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(TValue?), typeof(EditorBase<TValue>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public event PropertyChangedCallback? ValueChanged;

        public TValue? Value
        {
            get => (TValue?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        private bool _updating;

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editor = (EditorBase<TValue>)d;
            editor._updating = true;
            editor.Text = editor.FormatValue(editor.Value);
            editor._updating = false;
            editor.ValueChanged?.Invoke(d, e);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (!_updating && TryParse(Text, out var value))
                Value = value;
        }

        protected abstract string FormatValue(TValue? value);
        protected abstract bool TryParse(string text, out TValue? value);
    }

    public class DoubleTextBox : EditorBase<double>
    {
        public int MinimumNumberDecimalDigits { get; set; } = 2;
        public int MaximumNumberDecimalDigits { get; set; } = 2;
        public int NumberDecimalDigits { get => MinimumNumberDecimalDigits; set => MinimumNumberDecimalDigits = MaximumNumberDecimalDigits = value; }
        public double MinValue { get; set; } = double.MinValue;
        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(nameof(MaxValue), typeof(double), typeof(DoubleTextBox), new PropertyMetadata(double.MaxValue));
        public double MaxValue { get => (double)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }
        public NumberFormatInfo? NumberFormat { get; set; }
        public bool IsScrollingOnCircle { get; set; } = true;
        protected override string FormatValue(double? value) => value?.ToString("N" + MinimumNumberDecimalDigits, NumberFormat) ?? "";
        protected override bool TryParse(string text, out double? value)
        {
            var ok = double.TryParse(text, NumberStyles.Any, NumberFormat, out var v);
            value = ok ? Math.Clamp(v, MinValue, MaxValue) : null;
            return ok || string.IsNullOrWhiteSpace(text);
        }
    }

    public class IntegerTextBox : EditorBase<long>
    {
        public NumberFormatInfo? NumberFormat { get; set; }
        protected override string FormatValue(long? value) => value?.ToString(NumberFormat) ?? "";
        protected override bool TryParse(string text, out long? value)
        {
            var ok = long.TryParse(text, NumberStyles.Any, NumberFormat, out var v);
            value = ok ? v : null;
            return ok || string.IsNullOrWhiteSpace(text);
        }
    }

    public class CurrencyTextBox : EditorBase<decimal>
    {
        public string CurrencySymbol { get; set; } = "$";
        public int CurrencyDecimalDigits { get; set; } = 2;
        protected override string FormatValue(decimal? value) => value == null ? "" : CurrencySymbol + value.Value.ToString("N" + CurrencyDecimalDigits);
        protected override bool TryParse(string text, out decimal? value)
        {
            var ok = decimal.TryParse(text.Replace(CurrencySymbol, ""), NumberStyles.Any, null, out var v);
            value = ok ? v : null;
            return ok || string.IsNullOrWhiteSpace(text);
        }
    }

    public class TimeSpanEdit : EditorBase<TimeSpan>
    {
        /// <summary>The display format: h, m, s and d stand for the hours, minutes, seconds and days.</summary>
        public string Format { get; set; } = "d.hh:mm:ss";
        public TimeSpan MinValue { get; set; } = TimeSpan.MinValue;
        public TimeSpan MaxValue { get; set; } = TimeSpan.MaxValue;
        /// <summary>
        /// ShowArrowButtons is only stored. This stub shows no arrow buttons, unlike Syncfusion's
        /// TimeSpanEdit, which draws them beside the text.
        /// </summary>
        public bool ShowArrowButtons { get; set; } = true;
        protected override string FormatValue(TimeSpan? value)
        {
            if (value is not { } v) return "";
            var text = Format.Contains('d') ? Format.Replace("d", v.Days.ToString()).Replace("hh", v.Hours.ToString("00")).Replace("h", v.Hours.ToString())
                : Format.Replace("hh", ((int)v.TotalHours).ToString("00")).Replace("h", ((int)v.TotalHours).ToString());
            return text.Replace("mm", v.Minutes.ToString("00")).Replace("ss", v.Seconds.ToString("00"));
        }
        protected override bool TryParse(string text, out TimeSpan? value)
        {
            var parts = text.Split(':');
            var ok = parts.Length >= 2 && int.TryParse(parts[0], out var h) & int.TryParse(parts[1], out var m);
            value = ok ? TimeSpan.FromHours(int.Parse(parts[0])) + TimeSpan.FromMinutes(int.Parse(parts[1])) : null;
            if (value is { } v) value = v < MinValue ? MinValue : v > MaxValue ? MaxValue : v;
            return ok;
        }
    }

    /// <summary>
    /// This stub has no spin buttons and never reads Step, so the value changes only by typing.
    /// Syncfusion's UpDown moves the value by Step with its buttons.
    /// </summary>
    public class UpDown : EditorBase<double>
    {
        public double MinValue { get; set; } = double.MinValue;
        public double MaxValue { get; set; } = double.MaxValue;
        public double Step { get; set; } = 1;
        public int NumberDecimalDigits { get; set; }
        protected override string FormatValue(double? value) => value?.ToString("N" + NumberDecimalDigits) ?? "";
        protected override bool TryParse(string text, out double? value)
        {
            var ok = double.TryParse(text, out var v);
            value = ok ? Math.Clamp(v, MinValue, MaxValue) : null;
            return ok;
        }
    }

    public enum DateTimePattern { ShortDate, LongDate, ShortTime, LongTime, FullDateTime, CustomPattern }
    public enum DropDownViews { Combined, Classic, Time, TimePage, Date, Calendar }

    /// <summary>A date and time text box; DateTimeChanged fires when DateTime changes.</summary>
    public class DateTimeEdit : TextBox
    {
        public static readonly DependencyProperty DateTimeProperty = DependencyProperty.Register(
            nameof(DateTime), typeof(DateTime?), typeof(DateTimeEdit),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDateTimeChanged));

        public event PropertyChangedCallback? DateTimeChanged;

        public DateTime? DateTime
        {
            get => (DateTime?)GetValue(DateTimeProperty);
            set => SetValue(DateTimeProperty, value);
        }

        public DateTimePattern Pattern { get; set; } = DateTimePattern.ShortDate;
        public string CustomPattern { get; set; } = "g";
        public DateTimeFormatInfo DateTimeFormat { get; set; } = CultureInfo.CurrentCulture.DateTimeFormat;
        /// <summary>
        /// DropDownView and IsButtonPopUpEnabled are only stored, since this stub has no drop-down.
        /// Syncfusion's DateTimeEdit opens a calendar from its button.
        /// </summary>
        public DropDownViews DropDownView { get; set; }
        public bool IsButtonPopUpEnabled { get; set; } = true;
        public bool EnableMouseWheelEdit { get; set; } = true;

        private bool _updating;

        private static void OnDateTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var edit = (DateTimeEdit)d;
            edit._updating = true;
            edit.Text = edit.DateTime?.ToString(edit.FormatString(), edit.DateTimeFormat) ?? "";
            edit._updating = false;
            edit.DateTimeChanged?.Invoke(d, e);
        }

        private string FormatString() => Pattern switch
        {
            DateTimePattern.CustomPattern => CustomPattern,
            DateTimePattern.LongDate => "D",
            DateTimePattern.LongTime => "T",
            DateTimePattern.ShortTime => "t",
            DateTimePattern.FullDateTime => "F",
            _ => "d"
        };

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (!_updating && System.DateTime.TryParse(Text, out var value))
                DateTime = value;
        }
    }

    /// <summary>A month calendar.</summary>
    public class CalendarEdit : System.Windows.Controls.Calendar { }
    /// <summary>
    /// The body is empty, so this stub is a plain WPF window with the system frame. Syncfusion's
    /// ChromelessWindow draws its own title bar.
    /// </summary>
    public class ChromelessWindow : Window { }

    /// <summary>An ICommand over a delegate.</summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Predicate<object?>? _canExecute;
        public DelegateCommand(Action<object?> execute, Predicate<object?>? canExecute = null) { _execute = execute; _canExecute = canExecute; }
        public event EventHandler? CanExecuteChanged { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }
        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object? parameter) => _execute(parameter);
    }
}

namespace Syncfusion.Windows.Tools.Controls
{
    public class ButtonAdv : Button
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(nameof(Label), typeof(string), typeof(ButtonAdv),
            new PropertyMetadata("", (d, e) => ((ButtonAdv)d).Content = e.NewValue));
        public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
        public System.Windows.Media.ImageSource? SmallIcon { get; set; }
        public System.Windows.Media.ImageSource? LargeIcon { get; set; }
        public SizeMode SizeMode { get; set; }
    }

    public enum SizeMode { Small, Normal, Large }
}

// A namespace a caller imports without using a type from it: it holds one internal marker so it exists.
namespace Syncfusion.Windows.Controls { internal static class NamespaceMarker { } }

namespace Syncfusion.SfSkinManager
{
    public class Theme
    {
        public Theme() { }
        public Theme(string themeName) { ThemeName = themeName; }
        public string ThemeName { get; set; } = "";
    }

    /// <summary>Syncfusion's theming: the stand-in keeps the theme set on each element and applies nothing.</summary>
    public static class SfSkinManager
    {
        public static readonly DependencyProperty ThemeProperty = DependencyProperty.RegisterAttached("Theme", typeof(Theme), typeof(SfSkinManager));
        public static void SetTheme(DependencyObject obj, Theme theme) => obj.SetValue(ThemeProperty, theme);
    }
}
