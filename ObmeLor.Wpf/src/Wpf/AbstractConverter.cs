using System;
using System.Windows.Data;

namespace ObmeLor.WPF;

/// <summary>
/// Provides a base class for value converters that transform data between source and target types in WPF data binding
/// scenarios.
/// </summary>
/// <remarks>AbstractConverter<TIn, TOut> simplifies the implementation of custom value converters by handling
/// type casting and exposing strongly-typed Convert and Deconvert methods. Derived classes should override the
/// Deconvert method to support two-way binding scenarios. The Converting and Deconverting events allow consumers to
/// perform additional processing before or after conversion occurs. This class is typically used with WPF's data
/// binding infrastructure to convert values between view models and view controls.</remarks>
/// <typeparam name="TIn">The type of the source value to convert from.</typeparam>
/// <typeparam name="TOut">The type of the target value to convert to.</typeparam>
public abstract class AbstractConverter<TIn, TOut> : IValueConverter<TIn,TOut>, IValueConverter
{
    /// <summary>
    /// Converts a value.
    /// </summary>
    /// <param name="value">The value produced by the binding source.</param>
    /// <returns>
    /// A converted value.
    /// </returns>
    public abstract TOut Convert(TIn value);

    /// <summary>
    /// Converts a value. 
    /// </summary>
    /// <param name="value">The value that is produced by the binding target.</param>
    /// <returns>
    /// A converted value.
    /// </returns>
    public virtual TIn Deconvert(TOut value)
    {
        return default;
    }

    /// <summary>
    /// Something is about to be converted
    /// </summary>

    public event UtilityCoverterEvent Converting;

    /// <summary>
    /// Something is about to be deconverted
    /// </summary>
    public event UtilityCoverterEvent Deconverting;

    /// <summary>
    /// Converts a value.
    /// </summary>
    /// <param name="value">The value produced by the binding source.</param>
    /// <param name="targetType">The type of the binding target property.</param>
    /// <param name="parameter">The converter parameter to use.</param>
    /// <param name="culture">The culture to use in the converter.</param>
    /// <returns>
    /// A converted value. If the method returns null, the valid null value is used.
    /// </returns>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A value of the wrong type, or null, becomes default(TIn) before the Converting event and
        // conversion. For example, an unbound bool arrives as false.
        var t = value is TIn v ? v : default;
           
        Converting?.Invoke(this,new UtilityConverterEventArgs(t,parameter));
        return Convert(t);
    }

    /// <summary>
    /// Converts a value. 
    /// </summary>
    /// <param name="value">The value that is produced by the binding target.</param>
    /// <param name="targetType">The type to convert to.</param>
    /// <param name="parameter">The converter parameter to use.</param>
    /// <param name="culture">The culture to use in the converter.</param>
    /// <returns>
    /// A converted value. If the method returns null, the valid null value is used.
    /// </returns>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A value of the wrong type becomes default(TOut), and the base Deconvert returns
        // default(TIn).
        var t = value is TOut v ? v : default;
        Deconverting?.Invoke(this,new UtilityConverterEventArgs(t,parameter));
        return Deconvert(t);
    }
}
