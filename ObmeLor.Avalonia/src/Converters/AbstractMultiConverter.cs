/*
 * Adapts Avalonia's untyped IMultiValueConverter to a typed Convert, and to a Deconvert that
 * subclasses may override for the reverse direction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObmeLor.Avalonia.Converters;

public abstract class AbstractMultiConverter<TIn,TOut> : ObservableObject, global::Avalonia.Data.Converters.IMultiValueConverter
{
    
    protected abstract TOut Convert(IEnumerable<TIn> value, object parameter = null);
    protected virtual IEnumerable<TIn>? Deconvert(TOut value, object parameter = null)
    {
        return null;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
        CultureInfo culture)
    {
        // A value that is not a TOut is passed on as default(TOut). Because Deconvert returns null
        // unless overridden, ConvertBack then yields an empty array.
        if (Deconvert(value is TOut val ? val : default) is { } source)
            return source.Select(item => (object) item).ToArray();
        return Array.Empty<object>();

    }

    public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or empty values list returns default(TOut) without calling the subclass.
        if ((values?.Any()??false) == false)
            return default(TOut);
        
        // Items that are not a TIn become default(TIn), and the sequence is evaluated lazily
        // inside the subclass's Convert.
        return Convert(values.Select( x =>  x is TIn val? val: default ), parameter);
    }
}
