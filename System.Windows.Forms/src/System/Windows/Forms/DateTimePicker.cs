/*
 * Wraps CustomControls.DateTimePicker: Format turns the choice into a current-culture pattern
 * written to the control's CustomFormat, and ValueChanged is raised from the control's
 * SelectedDateChanged. Value, MinDate and MaxDate read nullable control values, falling back to
 * DateTime.MinValue or MaxValue when empty. The constructor sets Format to Long, so the control
 * starts with the long date pattern.
 */
using System.Globalization;

namespace System.Windows.Forms
{
  public class DateTimePicker : Control
  {
    DateTimePickerFormat format;

    protected CustomControls.DateTimePicker control { get; }

    public DateTimePickerFormat Format
    {
      get { return format; }
      set
      {
        format = value;
        // Custom writes nothing, so the previous pattern stays until CustomFormat is set.
        if (format == DateTimePickerFormat.Short)
          CustomFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
        else if (format == DateTimePickerFormat.Long)
          CustomFormat = CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern;
        else if (format == DateTimePickerFormat.Time)
          CustomFormat = CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;
      }
    }

    public string CustomFormat
    {
      // Reads back "" unless Format is Custom, even though the setter always writes through.
      get => format == DateTimePickerFormat.Custom ? control.CustomFormat : "";
      set => control.CustomFormat = value;
    }

    public DateTime Value
    {
      get => control.Value ?? DateTime.MinValue;
      set => control.Value = value;
    }

    public DateTime MinDate
    {
      get => control.DisplayDateStart ?? DateTime.MinValue;
      set => control.DisplayDateStart = value;
    }

    public DateTime MaxDate
    {
      get => control?.DisplayDateEnd ?? DateTime.MaxValue;
      set => control.DisplayDateEnd = value;
    }

    public bool ShowCheckBox { get; set; }

    public bool ShowUpDown { get; set; }

    public LeftRightAlignment DropDownAlign { get; set; }

    public bool Checked { get; set; }

    public event EventHandler ValueChanged;

    protected override void SetControlHeight(int value)
    {
    }

    public DateTimePicker()
    {
      control = new CustomControls.DateTimePicker();
      SetControl(control);
      control.SelectedDateChanged += (sender, e) => ValueChanged?.Invoke(this, EventArgs.Empty);

      BackColor = Drawing.SystemColors.Window;
      Width = 200;
      Format = DateTimePickerFormat.Long;
    }
  }
}
