/*
 * Holds a bindable calendar region described by a date, a column object, start and end times and
 * an optional background brush. Each setter stores its value and raises PropertyChanged with the
 * property's name so bound views refresh.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace ObmeLor.Wpf;

public class CalendarRegion : INotifyPropertyChanged
{

    public event PropertyChangedEventHandler? PropertyChanged;
    
    /// <summary>
    /// The CallerMemberName default goes unused here, since every setter passes its name
    /// explicitly.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }


    private DateTime _date;
    public DateTime Date
    {
        get => _date;
        set
        {
            // No equality check is made, so assigning an unchanged value still raises
            // PropertyChanged.
            _date = value;
            OnPropertyChanged(nameof(Date));
        }
    }

    private object _column;
    public object Column
    {
        get => _column;
        set
        {
            _column = value;
            OnPropertyChanged("Column");
        }
    }

    private TimeSpan _start;
    public TimeSpan Start
    {
        get => _start;
        set
        {
            _start = value;
            OnPropertyChanged("Start");
        }
    }


    private TimeSpan _end;

    public TimeSpan End
    {
        get => _end;
        set
        {
            _end = value;
            OnPropertyChanged("End");
        }
    }

    private Brush? _background;

    public Brush? Background
    {
        get => _background;
        set
        {
            _background = value;
            OnPropertyChanged("Background");
        }
    }
}
