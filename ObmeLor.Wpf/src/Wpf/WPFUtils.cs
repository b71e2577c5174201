using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

using ObmeLor.Core;

namespace ObmeLor.WPF;

/// <summary>
/// Helpers for building WPF menus, grids and bindings in code.
/// </summary>
public static class WPFUtils
{
    /// <summary>
    /// Registers this assembly's classes with CoreUtils, so its editors and grids are found by
    /// type.
    /// </summary>
    public static void RegisterClasses()
    {
        CoreUtils.RegisterClasses(typeof(WPFUtils).Assembly);
    }

    #region Menus

    private static MenuItem NewItem(ItemsControl menu, string caption, ImageSource? image, bool enabled)
    {
        var item = new MenuItem
        {
            Header = caption,
            IsEnabled = enabled,
            Icon = image is null ? null : new Image { Source = image, Width = 16, Height = 16 }
        };
        menu.Items.Add(item);
        return item;
    }

    /// <summary>
    /// An item with no action, to which sub-items can be added.
    /// </summary>
    public static MenuItem AddItem(this ItemsControl menu, string caption, ImageSource? image = null)
        => NewItem(menu, caption, image, true);

    /// <summary>
    /// An item with no action that carries tag, to which sub-items can be added.
    /// </summary>
    public static MenuItem AddItem<T>(this ItemsControl menu, string caption, ImageSource? image, T tag)
    {
        var item = NewItem(menu, caption, image, true);
        item.Tag = tag;
        return item;
    }

    /// <summary>An item that runs click when chosen, put at index, or at the end when index is negative.</summary>
    public static MenuItem AddItem(this ItemsControl menu, string caption, ImageSource? image, Action? click, bool enabled = true, int index = -1)
    {
        var item = NewItem(menu, caption, image, enabled);
        if (click is not null)
            item.Click += (o, e) => click();
        if (index >= 0)
        {
            menu.Items.Remove(item);
            menu.Items.Insert(index, item);
        }
        return item;
    }

    /// <summary>
    /// An item that hands tag to click when chosen.
    /// </summary>
    public static MenuItem AddItem<T>(this ItemsControl menu, string caption, ImageSource? image, T tag, Action<T> click, bool enabled = true, int index = -1)
    {
        var item = NewItem(menu, caption, image, enabled);
        item.Tag = tag;
        item.Click += (o, e) => click(tag);
        if (index >= 0)
        {
            menu.Items.Remove(item);
            menu.Items.Insert(index, item);
        }
        return item;
    }

    public static MenuItem AddMenuItem(this ItemsControl menu, string caption, ImageSource? image, Action? click, bool enabled = true, int index = -1)
        => menu.AddItem(caption, image, click, enabled, index);

    /// <summary>The item of this menu (not of its submenus) with the given Name, or null.</summary>
    public static MenuItem? FindMenuItem(this ItemsControl menu, string name)
        => menu.Items.OfType<MenuItem>().FirstOrDefault(x => x.Name == name);

    /// <summary>
    /// A checkable item; click gets the new checked state.
    /// </summary>
    public static MenuItem AddCheckMenuItem(this ItemsControl menu, string caption, Action<bool> click, bool isChecked = false, bool enabled = true)
    {
        var item = NewItem(menu, caption, null, enabled);
        item.IsCheckable = true;
        item.IsChecked = isChecked;
        item.Click += (o, e) => click(item.IsChecked);
        return item;
    }

    public static MenuItem AddCheckMenuItem<T>(this ItemsControl menu, string caption, T tag, Action<T, bool> click, bool isChecked = false, bool enabled = true)
    {
        var item = NewItem(menu, caption, null, enabled);
        item.Tag = tag;
        item.IsCheckable = true;
        item.IsChecked = isChecked;
        item.Click += (o, e) => click(tag, item.IsChecked);
        return item;
    }

    public static Separator AddSeparator(this ItemsControl menu, int index = -1)
    {
        var separator = new Separator();
        if (index < 0) menu.Items.Add(separator); else menu.Items.Insert(index, separator);
        return separator;
    }

    /// <summary>
    /// Adds a separator unless the menu is empty or already ends with one.
    /// </summary>
    public static Separator? AddSeparatorIfNeeded(this ItemsControl menu)
    {
        if (menu.Items.Count == 0 || menu.Items[^1] is Separator)
            return null;
        return menu.AddSeparator();
    }

    public static Separator? AddMenuSeparatorIfNeeded(this ItemsControl menu) => menu.AddSeparatorIfNeeded();

    /// <summary>Puts a separator at index unless the item before it is already one, or index is 0.</summary>
    public static Separator? AddMenuSeparatorIfNeeded(this ItemsControl menu, int index)
    {
        if (index <= 0 || index > menu.Items.Count || menu.Items[index - 1] is Separator)
            return null;
        var separator = new Separator();
        menu.Items.Insert(index, separator);
        return separator;
    }

    /// <summary>
    /// Removes separators at the start or end of the menu and those that follow another separator.
    /// </summary>
    public static void RemoveUnnecessarySeparators(this ItemsControl menu)
    {
        for (int i = menu.Items.Count - 1; i >= 0; i--)
        {
            if (menu.Items[i] is Separator && (i == 0 || i == menu.Items.Count - 1 || menu.Items[i - 1] is Separator))
                menu.Items.RemoveAt(i);
        }
    }

    #endregion

    #region Grids

    public static RowDefinition AddRow(this Grid grid, GridUnitType type = GridUnitType.Star, double value = 1)
    {
        var row = new RowDefinition { Height = new GridLength(type == GridUnitType.Auto ? 1 : value, type) };
        grid.RowDefinitions.Add(row);
        return row;
    }

    public static RowDefinition AddRow(this Grid grid, double height) => grid.AddRow(GridUnitType.Pixel, height);

    public static ColumnDefinition AddColumn(this Grid grid, GridUnitType type = GridUnitType.Star, double value = 1)
    {
        var column = new ColumnDefinition { Width = new GridLength(type == GridUnitType.Auto ? 1 : value, type) };
        grid.ColumnDefinitions.Add(column);
        return column;
    }

    public static ColumnDefinition AddColumn(this Grid grid, double width) => grid.AddColumn(GridUnitType.Pixel, width);

    public static T SetGridPosition<T>(this T element, int row, int column, int rowSpan = 1, int columnSpan = 1) where T : UIElement
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        Grid.SetRowSpan(element, Math.Max(1, rowSpan));
        Grid.SetColumnSpan(element, Math.Max(1, columnSpan));
        return element;
    }

    public static T AddChild<T>(this Grid grid, T element, int row, int column, int rowSpan = 1, int columnSpan = 1) where T : UIElement
    {
        element.SetGridPosition(row, column, rowSpan, columnSpan);
        grid.Children.Add(element);
        return element;
    }

    #endregion

    #region Colours

    public static SolidColorBrush ToBrush(this Color color) => new(color);

    public static SolidColorBrush ToBrush(this Color color, double opacity) => new(color) { Opacity = opacity };

    #endregion

    public static Style AddSetter(this Style style, DependencyProperty property, object value)
    {
        style.Setters.Add(new Setter(property, value));
        return style;
    }

    public static DataTrigger AddDataTrigger(this Style style)
    {
        var trigger = new DataTrigger();
        style.Triggers.Add(trigger);
        return trigger;
    }

    /// <summary>
    /// The trigger fires while predicate holds for the source's property at the path the expression names.
    /// </summary>
    public static DataTrigger Bind<TSource, TProperty>(this DataTrigger trigger, TSource source,
        Expression<Func<TSource, TProperty>> expression, Func<TProperty, bool> predicate)
    {
        var binding = CreateBinding(expression, new ObmeLor.Wpf.FuncConverter<TProperty, bool>(predicate));
        binding.Source = source;
        trigger.Binding = binding;
        trigger.Value = true;
        return trigger;
    }

    public static DataTrigger AddSetter(this DataTrigger trigger, DependencyProperty property, object value)
    {
        trigger.Setters.Add(new Setter(property, value));
        return trigger;
    }

    public static Point ToPoint(this Vector vector) => new(vector.X, vector.Y);

    public static System.Collections.ObjectModel.ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> items) => new(items);

    #region Visual tree

    /// <summary>
    /// The visual descendants of type T, depth first; recursive also searches below each match.
    /// </summary>
    public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject parent, bool recursive = true) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                yield return match;
                if (!recursive)
                    continue;
            }
            foreach (var descendant in child.FindVisualChildren<T>(recursive))
                yield return descendant;
        }
    }

    /// <summary>
    /// The first visual descendant of type T with the given name.
    /// </summary>
    public static T? FindChild<T>(this DependencyObject parent, string name) where T : FrameworkElement
        => parent.FindVisualChildren<T>().FirstOrDefault(x => x.Name == name);

    #endregion

    #region Bindings

    /// <summary>
    /// A binding to the path the expression names; an expression naming no member (x => x) binds
    /// to emptyPath, by default the object itself.
    /// </summary>
    public static Binding CreateBinding<TSource, TProperty>(Expression<Func<TSource, TProperty>> expression,
        IValueConverter? converter = null, BindingMode mode = BindingMode.Default, string? format = null, string? emptyPath = null)
    {
        var path = expression.Body is ParameterExpression ? emptyPath ?? "." : CoreUtils.GetFullPropertyName(expression, ".");
        return new Binding(path) { Converter = converter, Mode = mode, StringFormat = format };
    }

    /// <summary>
    /// Binds the element's property to the source's property at the path the expression names.
    /// </summary>
    public static void Bind<TSource, TProperty>(this FrameworkElement element, DependencyProperty property, TSource source,
        Expression<Func<TSource, TProperty>> expression, IValueConverter? converter = null, BindingMode mode = BindingMode.Default,
        string? format = null, string? transformString = null)
    {
        var binding = CreateBinding(expression, converter, mode, format, transformString);
        binding.Source = source;
        element.SetBinding(property, binding);
    }

    /// <summary>
    /// Binds a template element's property to the templated control's property.
    /// </summary>
    public static void Bind<TSource, TProperty>(this FrameworkElementFactory factory, DependencyProperty property,
        Expression<Func<TSource, TProperty>> expression, IValueConverter? converter = null, BindingMode mode = BindingMode.Default)
    {
        var binding = CreateBinding(expression, converter, mode);
        binding.RelativeSource = RelativeSource.TemplatedParent;
        factory.SetBinding(property, binding);
    }

    private class WrappedConverter(IValueConverter converter, Func<object[], object?> select) : IMultiValueConverter
    {
        public object? Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => converter.Convert(select(values), targetType, parameter, culture);

        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// A multi-value converter that hands the value select picks to converter.
    /// </summary>
    public static IMultiValueConverter WrapConverter(this IValueConverter converter, Func<object[], object?> select)
        => new WrappedConverter(converter, select);

    public static MultiBinding CreateMultiBinding(this IMultiValueConverter converter, string? format = null, object? parameter = null)
        => new() { Converter = converter, StringFormat = format, ConverterParameter = parameter };

    public static MultiBinding AddBinding(this MultiBinding binding, BindingBase child)
    {
        binding.Bindings.Add(child);
        return binding;
    }

    /// <summary>
    /// Binds the element's property to its DataContext's property at the path the expression
    /// names.
    /// </summary>
    public static void Bind<TSource, TProperty>(this FrameworkElement element, DependencyProperty property,
        Expression<Func<TSource, TProperty>> expression, IValueConverter? converter = null, BindingMode DataMode = BindingMode.Default,
        string? StringFormat = null, object? FallbackValue = null, string? transformString = null)
    {
        var binding = CreateBinding(expression, converter, DataMode, StringFormat, transformString);
        if (FallbackValue is not null)
            binding.FallbackValue = FallbackValue;
        element.SetBinding(property, binding);
    }

    #endregion
}
