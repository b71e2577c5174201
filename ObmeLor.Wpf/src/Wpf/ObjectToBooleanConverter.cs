/*
 * Maps non-null input to Value and null to its negation, so setting Value to false inverts the
 * test.
 */
using System;
using System.Windows;

namespace ObmeLor.WPF;

public class ObjectToBooleanConverter: AbstractConverter<object, bool>
{
    public bool Value { get; set; } = true;

    public override bool Convert(object value)
    {
        return value != null ? Value : !Value;
    }
}
