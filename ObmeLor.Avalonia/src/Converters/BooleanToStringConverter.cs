/*
 * Returns the True or False string, and either one is null until it is set.
 */
using System;

namespace ObmeLor.Avalonia.Converters;

public class BooleanToStringConverter : AbstractConverter<bool, string>
{
    public string False { get; set; }
    public string True { get; set; }
    protected override string Convert(bool value, object parameter = null)
    {
        if (!value)
        {
            return False;
        }
        
        return True;
    }
}
