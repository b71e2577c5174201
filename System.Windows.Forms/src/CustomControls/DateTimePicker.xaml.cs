using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Thickness = System.Windows.Thickness;

namespace CustomControls
{
  /// <summary>
  /// Represents the custom DatePicker control.
  /// </summary>
  [DesignTimeVisible(false)]
  public partial class DateTimePicker : DatePicker, INotifyPropertyChanged
  {
    /// <summary>
    /// Gets or sets the format for the custom date.
    /// </summary>
    public string CustomFormat
    {
      get { return (string)GetValue(CustomFormatProperty); }
      set { SetValue(CustomFormatProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="CustomFormat" /> dependency property.
    /// </summary>
    public static readonly DependencyProperty CustomFormatProperty =
        DependencyProperty.Register("CustomFormat", typeof(string), typeof(DateTimePicker),
        new UIPropertyMetadata(""));

    /// <summary>
    /// This holds the time of day. The DatePicker's SelectedDate carries only the date the user
    /// picks.
    /// </summary>
    private DateTime? _value;

    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    internal DateTime? Value
    {
      get { return SelectedDate; }
      set
      {
        _value = value;
        SelectedDate = value;
      }
    }

    /// <summary>
    /// Gets or sets the formatted value.
    /// </summary>
    public string FormattedValue
    {
      get
      {
        if (!SelectedDate.HasValue) return null;
        var value = SelectedDate.Value;
        // The date comes from SelectedDate and the time from _value. If _value is 10:30 and the
        // user picks 5 March, the result is 5 March 10:30.
        if (_value.HasValue)
        {
          var v2 = _value.Value;
          value = new DateTime(value.Year, value.Month, value.Day, v2.Hour, v2.Minute, v2.Second, v2.Millisecond);
        }
        return value.ToString(CustomFormat);
      }
      set
      {
        // ParseExact throws when the text does not match CustomFormat in the current culture.
        // Value is then left unchanged.
        var newdate = DateTime.ParseExact(value, CustomFormat, System.Globalization.CultureInfo.CurrentCulture);
        Value = newdate;
      }
    }

    /// <summary>
    /// Called when property value was changed.
    /// </summary>
    /// <param name="e"></param>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
      base.OnPropertyChanged(e);
      // FormattedValue is computed on demand, so bindings to it are notified whenever either of
      // its inputs changes.
      if (e.Property.Name == "SelectedDate" || e.Property.Name == "CustomFormat")
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FormattedValue"));
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DateTimePicker"/> class.
    /// </summary>
    public DateTimePicker()
    {
      InitializeComponent();
      Padding = new Thickness(2, 2, 0, 3);
    }
  }
}
