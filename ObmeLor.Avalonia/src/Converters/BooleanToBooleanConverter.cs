/*
 * Passes a bound bool through, or negates it when Invert is true; any non-bool input counts as
 * false.
 */
using System;

namespace ObmeLor.Avalonia.Converters;

public class BooleanToBooleanConverter: AbstractConverter<Boolean, Boolean>
{
    public Boolean Invert { get; set; }
    protected override bool Convert(bool value, object? parameter = null)
    {
        return Invert ? !value : value;
    }
}
