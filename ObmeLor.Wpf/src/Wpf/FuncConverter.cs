/*
 * Value converters for WPF bindings that hand the work to functions supplied at construction. Each
 * ConvertBack returns null when no back function was given.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;
using ObmeLor.WPF;

namespace ObmeLor.Wpf
{
	
	public class FuncConverter<TIn, TOut> : IValueConverter<TIn, TOut>
	{
		public FuncConverter(Func<TIn, TOut> convert, Func<TOut, TIn> convertBack = null)
		{
			ConvertFunc = convert;
			ConvertBackFunc = convertBack;
		}

		public Func<TIn, TOut> ConvertFunc { get; set; }
		public Func<TOut, TIn> ConvertBackFunc { get; set; }
		
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Null, or a value of another type, yields null without calling ConvertFunc.
			if(value is TIn tin)
				return ConvertFunc(tin);
			
			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if(value is TOut tout && ConvertBackFunc != null)
				return ConvertBackFunc(tout);

			return null;
		}
	}
	
	public class FuncConverter : IValueConverter
	{
		public FuncConverter(Func<object, object> convert, Func<object, object> convertBack = null)
		{
			ConvertFunc = convert;
			ConvertBackFunc = convertBack;
		}
		
		public Func<object, object> ConvertFunc { get; set; }
		public Func<object, object> ConvertBackFunc { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Passes the value through unchecked, null included.
			return ConvertFunc(value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (ConvertBackFunc != null)
				return ConvertBackFunc(value);

			return null;
		}
	}

	public class MultiFuncConverter : IMultiValueConverter
	{
		public MultiFuncConverter(Func<object[], object> convert, Func<object, object[]> convertBack = null, IValueConverter? wrappedConverter = null)
		{
			ConvertFunc = convert;
			ConvertBackFunc = convertBack;
			this.wrappedConverter = wrappedConverter;
		}

		public Func<object[], object> ConvertFunc { get; set; }
		public Func<object, object[]> ConvertBackFunc { get; set; }
		
		public IValueConverter wrappedConverter;

		/// <summary>
		/// Applies ConvertFunc first, then the wrapped converter, if any, to its result.
		/// </summary>
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			var result = ConvertFunc(values);
			if (wrappedConverter != null)
			{
				return wrappedConverter.Convert(result, targetType, parameter, culture);
			}
			return result;
		}

		/// <summary>
		/// Runs in the reverse order to Convert: first the wrapped converter's ConvertBack, asked
		/// for object, then ConvertBackFunc.
		/// </summary>
		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			if (wrappedConverter != null)
			{
				value = wrappedConverter.ConvertBack(value, typeof(object), parameter, culture);
			}
				
			if (ConvertBackFunc != null)
				return ConvertBackFunc(value);
			
			return null;
		}
	}
}
