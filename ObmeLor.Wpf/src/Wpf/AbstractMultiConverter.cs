using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace ObmeLor.WPF;

/// <summary>
/// Provides a base class for implementing custom multi-value converters in WPF data binding scenarios.
/// </summary>
/// <remarks>AbstractMultiConverter<TIn, TOut> simplifies the process of converting multiple binding source
/// values to a single target value, or vice versa, by handling type casting and filtering of input values. Derive from
/// this class to create converters that combine or transform several source values into one target value, or to
/// deconstruct a composite value into multiple targets. This abstraction helps reduce boilerplate code and ensures type
/// safety in custom converter implementations.</remarks>
/// <typeparam name="TIn">The type of value accepted as input for each source binding.</typeparam>
/// <typeparam name="TOut">The type of value produced as output for the target binding.</typeparam>
public abstract class AbstractMultiConverter<TIn,TOut> : DependencyObject, IMultiValueConverter
{
    /// <summary>
    /// Receives one entry per bound value; null or wrong-typed entries arrive as default(TIn).
    /// </summary>
    protected abstract TOut Convert(IEnumerable<TIn> value, object parameter = null);
    
    /// <summary>
    /// The base returns null, which ConvertBack turns into an empty array.
    /// </summary>
    protected virtual IEnumerable<TIn> Deconvert(TOut value, object parameter = null)
    {
        return null;
    }
    
    
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (values == null || !values.Any())
            return default(TOut);
        // The projection is lazy, so the derived Convert may enumerate it more than once.
        var t = values.Select((x) => x is TIn v ? v : default);
        return Convert(t, parameter);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
        var t = value is TOut v ? v : default;
        // The converter parameter is not passed on; Deconvert always receives null.
        return Deconvert(t, null)?.Select((x) => (object)x).ToArray() ?? [];
    }
}
