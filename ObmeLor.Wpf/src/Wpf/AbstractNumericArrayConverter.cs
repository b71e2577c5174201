/*
 * Turns a comma-separated string into an array of TValue during type conversion, with subclasses
 * parsing the pieces.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;

namespace ObmeLor.WPF;

public abstract class AbstractNumericArrayConverter<TValue> : TypeConverter
{
    protected abstract TValue[] Convert(IEnumerable<string> values);
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        if (value is string s)
        {
            try
            {
                var values = s.Split(',');
                // If the subclass parse throws, the exception is swallowed and the empty array
                // below is returned, the same result as for a non-string value.
                return Convert(values);
            }
            catch
            {
            }
        }

        return new TValue[] { };
    }

    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
    {
        if (sourceType == typeof(string))
            return true;
        return base.CanConvertFrom(context, sourceType);
    }
    
}
