/*
 * Lets a comma-separated string, for example "1,2,3", be converted into a TValue array, with the
 * parsing of the pieces left to the subclass's Convert.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace ObmeLor.Avalonia.Converters;

public abstract class AbstractNumericArrayConverter<TValue>  : TypeConverter
{
    
    protected abstract TValue[] Convert(IEnumerable<string> values);
    
    public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        if (value is string text)
        {
            try
            {
                // The pieces are not trimmed, so "1, 2" passes " 2" with its leading space. Any
                // exception from the subclass is swallowed, and the call falls through to the
                // empty result.
                return Convert(text.Split(','));
            }
            catch
            {
                
            }
        }

        // Non-string input and failed parses both give an empty array.
        return new TValue[0];
    }

    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
    {
        if (sourceType == typeof(string))
            return true;
        return base.CanConvertFrom(context, sourceType);
    }
}
