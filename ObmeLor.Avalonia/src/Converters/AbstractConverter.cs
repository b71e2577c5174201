/*
 * Adapts Avalonia's untyped IValueConverter calls to typed Convert and Deconvert overrides. Each
 * incoming object is checked against the expected type, and a mismatch or null becomes that type's
 * default before the override runs. For example, a string arriving where TIn is bool reaches
 * Convert as false.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObmeLor.Avalonia.Converters
{
    public abstract class AbstractConverter<TIn, TOut> : ObservableObject, IValueConverter
    {

        protected abstract TOut Convert(TIn value, object? parameter=null);
        protected virtual TIn Deconvert(TOut value, object? parameter = null)
        {
            // Unless overridden, ConvertBack yields default(TIn), such as false for a bool input.
            return default;
        }
        
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var val = (value is TIn v) ? v : default(TIn);
            return Convert(val, parameter);
        }
        
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var val = (value is TOut v) ? v : default(TOut);
            return Deconvert(val, parameter);
        }
            
    }
}
