/*
 * Holds an entry's start and end times, name and brush as generated properties that notify on
 * change.
 */
using System;

using Avalonia.Media;

using CommunityToolkit.Mvvm.ComponentModel;
namespace PRS.Avalonia;

public partial class MonthViewItem : ObservableObject
{
    [ObservableProperty] private DateTime _start;
    [ObservableProperty] private DateTime _end;
    [ObservableProperty] private string _name;
    [ObservableProperty] private ISolidColorBrush _colour;
}
