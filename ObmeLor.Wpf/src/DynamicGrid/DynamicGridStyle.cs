/*
 * Exposes font and colour values of a WPF Style as typed properties, stored as Setters on the
 * style itself. Subclasses supply which dependency property each value maps to for their target
 * type. Constructors either seed fixed defaults or copy from another style, and the generic
 * subclass copies from any IDynamicGridStyle.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ObmeLor.DynamicGrid
{
	public abstract class DynamicGridStyle: Style, IDynamicGridStyle
	{
		public abstract DependencyProperty FontSizeProperty { get; }
		
		public abstract DependencyProperty FontStyleProperty { get; }
		
		public abstract DependencyProperty FontWeightProperty { get; }
		
		public abstract DependencyProperty BackgroundProperty { get; }
		
		public abstract DependencyProperty ForegroundProperty { get; }
		
		public DynamicGridStyle(Type T): base(T)
		{
			// These run before the subclass constructor, so the abstract property getters must not
			// depend on anything that constructor sets. Defaults: size 12, normal weight and
			// style, black on white.
			FontSize = 12;
			FontWeight = FontWeights.Normal;
			FontStyle = FontStyles.Normal;
			
			Background = new SolidColorBrush(Colors.White);
			Foreground = new SolidColorBrush(Colors.Black);
		}

		/// <summary>
		/// The source becomes the BasedOn style, and its values are also copied as local setters.
		/// </summary>
		public DynamicGridStyle(DynamicGridStyle source) : base(source.TargetType, source)
		{
			FontSize = source.FontSize;
			FontWeight = source.FontWeight;
			FontStyle = source.FontStyle;
			
			Background = source.Background;
			Foreground = source.Foreground;
		}

		public double FontSize
		{
			// The getter fallbacks differ from the constructor defaults and are returned only when
			// no setter exists for that property.
			get => Get(FontSizeProperty, 8.0D);
			set => Set(FontSizeProperty, value);
		}
		
		public FontStyle FontStyle
		{
			get => Get(FontStyleProperty, FontStyles.Italic);
			set => Set(FontStyleProperty, value);
		}
		
		public FontWeight FontWeight
		{
			get => Get(FontWeightProperty, FontWeights.DemiBold);
			set => Set(FontWeightProperty, value);
		}
		
		public Brush Background
		{
			get => Get(BackgroundProperty, new SolidColorBrush(Colors.Yellow));
			set => Set(BackgroundProperty, value);
		}
		
		public Brush Foreground
		{
			get => Get(ForegroundProperty, new SolidColorBrush(Colors.Green));
			set => Set(ForegroundProperty, value);
		}

		/// <summary>
		/// Updates the first setter found for the property or adds one; a sealed setter, as in a
		/// style already in use, is left unchanged without any error.
		/// </summary>
		private void Set<T>(DependencyProperty property, T value)
		{
			var setter = Setters.FirstOrDefault(x => x is Setter setter && setter.Property.Equals(property)) as Setter;
				
			if(setter == null)
				Setters.Add(new Setter(property, value));
			else if(!setter.IsSealed)
				setter.Value = value;
		}

		private T Get<T>(DependencyProperty property, T defaultvalue)
		{
			var setter = Setters.FirstOrDefault(x => x is Setter setter && setter.Property.Equals(property)) as Setter;

			if (setter == null) return defaultvalue;

			// The cast throws if the setter holds a value of another type.
			return (T)setter.Value;
		}
	}

	public abstract class DynamicGridStyle<T> : DynamicGridStyle
	{
		/// <summary>
		/// Targets typeof(T); a null source keeps the base constructor's defaults.
		/// </summary>
		public DynamicGridStyle(IDynamicGridStyle source = null) : base(typeof(T))
		{
			if (source != null)
			{
				FontSize = source.FontSize;
				FontStyle = source.FontStyle;
				FontWeight = source.FontWeight;
				Background = source.Background;
				Foreground = source.Foreground;
			}
		}
	}
}
