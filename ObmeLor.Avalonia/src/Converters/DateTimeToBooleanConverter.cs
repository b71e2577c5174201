/*
 * Returns true when the date is not empty according to the IsEmpty extension, and exposes a shared
 * static instance.
 */
using System;
using Avalonia.Media;
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Converters;

public class DateTimeToBooleanConverter: AbstractConverter<DateTime,bool>
{
    public static readonly DateTimeToBooleanConverter Instance = new DateTimeToBooleanConverter(); 
    protected override bool Convert(DateTime value, object parameter = null)
    {
        return value.IsEmpty() == false;
    }
}
