/*
 * Maps a Windows Forms month calendar onto a WPF calendar in single-range mode. The selection's
 * start and end are kept in two fields. Setting either one rebuilds the calendar's selected dates.
 * Any selection change in the calendar writes the fields back from the selected days and raises
 * DateChanged and then DateSelected. Bounds, today highlighting, first day of week and bolded
 * dates pass straight through to the calendar.
 */
using System;
using System.Collections.Generic;
using System.Windows;


namespace System.Windows.Forms
{
  public class MonthCalendar : Control
  {
    /// <summary>
    /// Both ends start at MinValue, since an unset DateTime field equals MinValue.
    /// </summary>
    private DateTime selectionStart = DateTime.MinValue;
    private DateTime selectionEnd;

    protected CustomControls.Calendar control { get; }

    public DateTime MinDate
    {
      get
      {
        // Unset bounds read as MinValue and MaxValue, so an unbounded calendar accepts any date in
        // the range check.
        return control.DisplayDateStart ?? DateTime.MinValue;
      }
      set
      {
        control.DisplayDateStart = value;
      }
    }

    public DateTime MaxDate
    {
      get
      {
        return control.DisplayDateEnd ?? DateTime.MaxValue;
      }
      set
      {
        control.DisplayDateEnd = value;
      }
    }

    public DateTime SelectionStart
    {
      get
      {
        return selectionStart;
      }
      set
      {
        selectionStart = value;
        UpdateSelectionRange();
      }
    }

    public DateTime SelectionEnd
    {
      get
      {
        return selectionEnd;
      }
      set
      {
        selectionEnd = value;
        UpdateSelectionRange();
      }
    }

    public SelectionRange SelectionRange
    {
      get
      {
        return GetSelectedRange();
      }
      set
      {
        // Each assignment triggers a rebuild. If the new start falls after the old end, the first
        // rebuild selects nothing and the second applies the full range.
        SelectionStart = value.Start;
        SelectionEnd = value.End;
      }
    }

    public int MaxSelectionCount { get; set; }

    public System.Drawing.Size CalendarDimensions { get; set; }

    public bool ShowToday
    {
      get
      {
        return control.IsTodayHighlighted;
      }
      set
      {
        control.IsTodayHighlighted = value;
      }
    }

    public bool ShowTodayCircle { get; set; }

    public bool ShowWeekNumbers { get; set; }

    public DateTime TodayDate { get; set; }

    public Day FirstDayOfWeek
    {
      get
      {
        // Reports Default unless a local value was set; setting Default clears the local value so
        // the calendar's own default applies.
        if (control.ReadLocalValue(CustomControls.Calendar.FirstDayOfWeekProperty) != DependencyProperty.UnsetValue)
          return Helper.GetDay(control.FirstDayOfWeek);
        return Day.Default;
      }
      set
      {
        if (value == Day.Default)
          control.ClearValue(CustomControls.Calendar.FirstDayOfWeekProperty);
        else
          control.FirstDayOfWeek = Helper.GetDayOfWeek(value);
      }
    }

    public DateTime[] AnnuallyBoldedDates
    {
      get
      {
        return control.AnnualDates;
      }
      set
      {
        control.AnnualDates = value;
      }
    }

    public DateTime[] MonthlyBoldedDates
    {
      get
      {
        return control.MonthDates;
      }
      set
      {
        control.MonthDates = value;
      }
    }

    public DateTime[] BoldedDates
    {
      get
      {
        return control.Dates;
      }
      set
      {
        control.Dates = value;
      }
    }

    public event DateRangeEventHandler DateChanged;

    public event DateRangeEventHandler DateSelected;

    private void UpdateSelectionRange()
    {
      var newStart = SelectionStart;
      var newEnd = SelectionEnd;
      control.SelectedDates.Clear();
      // Clear raises the change handler, which overwrites the backing fields; they are put back so
      // that setting the other end next still sees this requested value.
      selectionStart = newStart;
      selectionEnd = newEnd;
      // Days are selected only when both ends lie within the bounds and the start is not after the
      // end; otherwise the selection stays empty.
      if (newStart >= MinDate && newStart <= MaxDate && newEnd >= MinDate && newEnd <= MaxDate && newStart <= newEnd)
        control.SelectedDates.AddRange(newStart, newEnd);

    }

    /// <summary>
    /// Scans for the earliest and latest selected days and extends the end to 23:59:59 on its day.
    /// A three-day selection gives midnight of the first day through 23:59:59 of the last. With
    /// nothing selected, start stays MaxValue and end becomes MinValue plus that time.
    /// </summary>
    private SelectionRange GetSelectedRange()
    {
      DateTime start = DateTime.MaxValue, end = DateTime.MinValue;
      foreach (var date in control.SelectedDates)
      {
        if (date > end)
          end = date;
        if (date < start)
          start = date;
      }
      return new SelectionRange(start, end.Add(new TimeSpan(23, 59, 59)));
    }

    protected virtual void OnDateSelected(DateRangeEventArgs e)
    {
      DateChanged?.Invoke(this, e);
      DateSelected?.Invoke(this, e);
    }

    public MonthCalendar()
    {
      control = new CustomControls.Calendar();
      SetControl(control);
      AutoSize = true;

      control.SelectionMode = System.Windows.Controls.CalendarSelectionMode.SingleRange;

      control.SelectedDatesChanged += (object s, System.Windows.Controls.SelectionChangedEventArgs e) =>
      {
        // After a user selection, the fields match what the calendar shows before the events are
        // raised.
        var range = GetSelectedRange();
        selectionStart = range.Start;
        selectionEnd = range.End;

        OnDateSelected(new DateRangeEventArgs(selectionStart, selectionEnd));
      };
    }
  }
}
