/*
 * Edits the minimum-stock settings of a product instance as one row of eight controls: a
 * custom-stock checkbox with its stock level, and a custom-usage checkbox with usage days, usage
 * factor and stock factor. The constructor creates the controls, and CreateEditor lays them out
 * left to right and wires their change events. The host reads and writes values by property name
 * through GetChildValues, GetChildValue and SetChildValue. Every edit goes through UpdateValue,
 * which reports the field to CheckChanged. Checkbox edits also run CheckEnabled, which enables the
 * dependent boxes and resets their values to zero or to defaults so the row stays consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Syncfusion.Windows.Shared;

namespace PRS.Shared;

public class MinimumStockEditorControl : DynamicEnclosedEditorControl<ProductInstanceMinimumStock, MinimumStockEditor>
{
    private readonly Grid _grid;
    private readonly CheckBox _customStock;
    private readonly IntegerTextBox _stockLevel;
    private readonly CheckBox _customUsage;
    private readonly IntegerTextBox _usageDays;
    private readonly Label _usageFactorLabel;
    private readonly DoubleTextBox _usageFactor;
    private readonly Label _stockFactorLabel;
    private readonly DoubleTextBox _stockFactor;

    /// <summary>
    /// Only builds the controls; nothing is placed or wired to events until CreateEditor runs, so
    /// SetChildValue called before then changes values without running any handler.
    /// </summary>
    public MinimumStockEditorControl()
    {
        _grid = new Grid
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _customStock = new CheckBox()
        {
            Content = "Custom",
            IsThreeState = false,
            VerticalAlignment = VerticalAlignment.Center
        };

        _stockLevel = new IntegerTextBox()
        {
            Margin = new Thickness(5,0,0,0),
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        _customUsage = new CheckBox()
        {
            Content = "# Days",
            Margin = new Thickness(5,0,0,0),
            IsThreeState = false,
            VerticalAlignment = VerticalAlignment.Center
        };
        _usageDays = new IntegerTextBox()
        {
            Margin = new Thickness(5,0,0,0),
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        _usageFactorLabel = new Label()
        {
            Content = "Usage Factor",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5,0,0,0),
        };
        _usageFactor = new DoubleTextBox()
        {
            Margin = new Thickness(5,0,0,0),
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        _stockFactorLabel = new Label()
        {
            Content = "Stock Factor",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5,0,0,0),
        };
        _stockFactor = new DoubleTextBox()
        {
            Margin = new Thickness(5,0,0,0),
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
    }

    public override void Configure()
    {
        
    }

    protected override FrameworkElement CreateEditor()
    {

        // Eight columns alternate auto width, for checkboxes and labels, with equal star shares,
        // for the value boxes; they match the eight gd calls below in order.
        _grid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = GridLength.Auto
        });
        _grid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        _grid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = GridLength.Auto
        });
        _grid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        _grid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = GridLength.Auto
        });
        _grid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        _grid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = GridLength.Auto
        });
        _grid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        // A single star row lets the controls stretch to whatever height the host gives the
        // editor.
        _grid.RowDefinitions.Add(new RowDefinition()
        {
            Height = new GridLength(1, GridUnitType.Star)
        });
        
        // col advances by one per gd call, so call order alone decides each control's column;
        // adding a control also needs another column definition.
        var col = 0;
        gd(_customStock, ref col);
        // Both Checked and Unchecked pass true, so toggling a checkbox also re-evaluates which
        // boxes are enabled and resets their values.
        _customStock.Checked += (o, e) => UpdateValue("CustomStockLevel", true);
        _customStock.Unchecked += (o, e) => UpdateValue("CustomStockLevel", true);
        gd(_stockLevel, ref col);
        // Value boxes pass false because CheckEnabled itself writes to these boxes, and their
        // handlers must not call back into it.
        _stockLevel.ValueChanged += (o, e) => UpdateValue("StockLevel", false);

        gd(_customUsage, ref col);
        _customUsage.Checked += (o, e) => UpdateValue("CustomUsage", true);
        _customUsage.Unchecked += (o, e) => UpdateValue("CustomUsage", true);
        gd(_usageDays, ref col);
        _usageDays.ValueChanged += (o, e) => UpdateValue("UsageDays", false);
        gd(_usageFactorLabel, ref col);
        gd(_usageFactor, ref col);
        _usageFactor.ValueChanged += (o, e) => UpdateValue("UsageFactor", false);
        gd(_stockFactorLabel, ref col);
        gd(_stockFactor, ref col);
        _stockFactor.ValueChanged += (o, e) => UpdateValue("StockFactor", false);
        
        return _grid;
    }

    /// <summary>
    /// fieldname is the property name given to the base change tracking; checkenabled is true only
    /// for the two checkboxes. IsEnabled is this control's own enabled state, so a disabled editor
    /// keeps every child disabled.
    /// </summary>
    private void UpdateValue(string fieldname, bool checkenabled)
    {
        CheckChanged(fieldname);

        if (checkenabled)
            CheckEnabled(IsEnabled);
    }

    /// <summary>
    /// Keeps each value box consistent with its checkbox. With custom usage off, usage days and
    /// both factors are disabled and forced to 0. With it on, usage days that are null or not above
    /// 0 become 30, and a factor not effectively above 0 becomes 1. For example, ticking it with
    /// days 0 and both factors 0 gives 30, 1 and 1. Custom stock off forces the stock level to 0;
    /// on keeps it, with null as 0. Each write can raise that box's ValueChanged, which reports the
    /// field without re-entering here.
    /// </summary>
    private void CheckEnabled(bool enabled)
    {
        _customUsage.IsEnabled = enabled;
        _usageDays.IsEnabled = enabled && _customUsage.IsChecked == true;
        _usageDays.Value = _customUsage.IsChecked != true ? 0 : _usageDays.Value > 0 ? _usageDays.Value : 30;
        _usageFactor.IsEnabled = enabled && _customUsage.IsChecked == true;
        _usageFactor.Value = _customUsage.IsChecked == true 
            ? _usageFactor.Value.GetValueOrDefault().IsEffectivelyGreaterThan(0) ? _usageFactor.Value : 1
            : 0;
        _stockFactor.IsEnabled = enabled && _customUsage.IsChecked == true;
        _stockFactor.Value = _customUsage.IsChecked == true 
            ? _stockFactor.Value.GetValueOrDefault().IsEffectivelyGreaterThan(0) ? _stockFactor.Value : 1 
            : 0;
        _customStock.IsEnabled = enabled;
        _stockLevel.IsEnabled = enabled && _customStock.IsChecked == true;
        _stockLevel.Value = _customStock.IsChecked == true ? _stockLevel.Value ?? 0 : 0;
    }

    /// <summary>
    /// int.MaxValue asks the host for all available width, which the star columns share.
    /// </summary>
    public override int DesiredWidth() => int.MaxValue;
    public override int DesiredHeight() => 30;
    public override void SetFocus()
    {
        // Focuses the custom-usage checkbox, which is enabled whenever the editor itself is.
        _customUsage.Focus();
    }
    
    /// <summary>
    /// Only the four value boxes get the colour; checkboxes and labels keep their default
    /// background.
    /// </summary>
    public override void SetColor(Color color)
    {
        _usageDays.Background = new SolidColorBrush(color);
        _usageFactor.Background = new SolidColorBrush(color);
        _stockFactor.Background = new SolidColorBrush(color);
        _stockLevel.Background = new SolidColorBrush(color);
    }
    /// <summary>
    /// Yields all six properties in a fixed order. A null checkbox state is reported as false and a
    /// null number as 0, and the integer boxes are cast to int.
    /// </summary>
    protected override IEnumerable<KeyValuePair<string, object>> GetChildValues()
    {
        yield return new KeyValuePair<string, object>("CustomUsage", _customUsage.IsChecked ?? false);
        yield return new KeyValuePair<string, object>("UsageDays", (int)(_usageDays.Value ?? 0));
        yield return new KeyValuePair<string, object>("UsageFactor", _usageFactor.Value ?? 0);
        yield return new KeyValuePair<string, object>("StockFactor", _stockFactor.Value ?? 0);
        yield return new KeyValuePair<string, object>("CustomStockLevel", _customStock.IsChecked ?? false);
        yield return new KeyValuePair<string, object>("StockLevel", (int)(_stockLevel.Value ?? 0));
    }
    /// <summary>
    /// Uses the same names, casts and null handling as GetChildValues; any other name returns null.
    /// </summary>
    protected override object? GetChildValue(string property)
    {
        if (string.Equals(property, "CustomUsage"))
            return _customUsage.IsChecked ?? false;
        if (string.Equals(property, "UsageDays"))
            return (int)(_usageDays.Value ?? 0);
        if (string.Equals(property, "UsageFactor"))
            return _usageFactor.Value ?? 0;
        if (string.Equals(property, "StockFactor"))
            return _stockFactor.Value ?? 0;
        if (string.Equals(property, "CustomStockLevel"))
            return _customStock.IsChecked ?? false;
        if (string.Equals(property, "StockLevel"))
            return (int)(_stockLevel.Value ?? 0);
        return null;
    }

    /// <summary>
    /// value is unboxed directly, so it must be null or a boxed bool, int or double matching the
    /// property; null stores false or 0. After CreateEditor, a checkbox state change raises its
    /// Checked or Unchecked handler, which runs CheckEnabled. Setting CustomUsage to false after
    /// UsageDays 10 therefore leaves UsageDays at 0. Unknown names are ignored.
    /// </summary>
    protected override void SetChildValue(string property, object? value)
    {
        if (string.Equals(property, "CustomUsage"))
        {
            _customUsage.IsChecked = ((bool?)value) ?? false;
            return;
        }
        if (string.Equals(property, "UsageDays"))
        {
            _usageDays.Value = (int?)value ?? 0;
            return;
        }
        if (string.Equals(property, "UsageFactor"))
        {
            _usageFactor.Value = (double?)value ?? 0;
            return;
        }
        if (string.Equals(property, "StockFactor"))
        {
            _stockFactor.Value = (double?)value ?? 0;
            return;
        }
        if (string.Equals(property, "CustomStockLevel"))
        {
            _customStock.IsChecked = ((bool?)value) ?? false;
            return;
        }
        if (string.Equals(property, "StockLevel"))
        {
            _stockLevel.Value = (int?)value ?? 0;
            return;
        }
    }
    /// <summary>
    /// After the base handling, applies the checkbox-dependent rules with the given state, which
    /// also reapplies the value resets.
    /// </summary>
    public override void SetEnabled(bool enabled)
    {
        base.SetEnabled(enabled);
        CheckEnabled(enabled);
    }

    
    /// <summary>
    /// Puts element in column col of the single row and advances col, so successive calls fill the
    /// columns left to right.
    /// </summary>
    private void gd(FrameworkElement element, ref int col)
    {
        element.SetValue(Grid.ColumnProperty, col);
        _grid.Children.Add(element);
        col++;
    }
}
