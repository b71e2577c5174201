/*
 * Edits whether a product is chargeable and its price, which is either a fixed amount or a markup
 * percentage. A private ProductCharge holds the current values. Control events write into it and
 * call CheckChanged, GetChildValue and GetChildValues read only from it, and SetChildValue updates
 * both it and the matching control. One number box serves both price kinds, showing Price or
 * Markup according to PriceType, with a "$" prefix or "%" suffix label. The price-type selector
 * and the price box are hidden while the charge is unchargeable.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Syncfusion.Windows.Shared;

namespace PRS.Shared;

public class ProductPriceEditorControl : DynamicEnclosedEditorControl<ProductCharge, ProductChargeEditor>
{
    /// <summary>
    /// Backing store for the four exposed properties; CreateEditor reads it once for the initial
    /// selections, visibility and labels.
    /// </summary>
    private ProductCharge _productCharge = new ProductCharge();
    private DockPanel _dockpanel;
    /// <summary>
    /// Prefix and suffix text for the price box per price type; each lookup needs the type to be
    /// Fixed or Markup, or the dictionary throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<ProductPriceType, System.Tuple<string, string>> _pricetypelabel = new()
    {
        {ProductPriceType.Fixed, new ("$", "")},
        {ProductPriceType.Markup, new ("", "%")}
    };
    private ComboBox _chargeable;
    private ComboBox _pricetype;
    private Border _priceborder;
    private Label _fixedpricelabel;
    private DoubleTextBox _pricevalue;
    private Label _markuplabel;
    public override void Configure()
    {
    }

    protected override FrameworkElement CreateEditor()
    {
        // Index 1 means chargeable. The initial index is set in the initializer, before the
        // handler is attached, so building the editor reports no change.
        _chargeable = new ComboBox
        {
            ItemsSource = new[] {"Unchargeable", "Chargeable"},
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            SelectedIndex = _productCharge.Chargeable != false ? 1 : 0,
            Width = 150,
        };
        _chargeable.SelectionChanged += _chargeable_Changed;
        // Lists every value of the enum. As with the first combo box, the handler is attached only
        // after the initial selection is set.
        _pricetype = new ComboBox
        {
            ItemsSource = Enum.GetValues<ProductPriceType>(),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            SelectedValue = _productCharge.PriceType,
            Margin = new Thickness(5,0,0,0),
            Width = 100,
            Visibility = _productCharge.Chargeable ? Visibility.Visible : Visibility.Hidden
        };
        _pricetype.SelectionChanged += _pricetype_SelectionChanged;
        _fixedpricelabel = new Label
        {
            Content = _pricetypelabel[_productCharge.PriceType].Item1,
            Margin = new Thickness(5, 0, 0, 0),
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        _pricevalue = new DoubleTextBox()
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            BorderThickness = new Thickness(0),
        };
        _pricevalue.ValueChanged += _pricevalue_Changed;
        _markuplabel = new Label()
        {
            Content = _pricetypelabel[_productCharge.PriceType].Item2,
            Margin = new Thickness(0,0,5,0),
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Fixed pixel columns: 20 for the prefix, 60 for the number and 20 for the suffix. The
        // borderless number box and both labels sit inside one gray border, so the three read as a
        // single field.
        var _pricegrid = new Grid()
        {
            ColumnDefinitions = { 
                new ColumnDefinition(){Width = new GridLength(20, GridUnitType.Pixel)}, 
                new ColumnDefinition(){Width= new GridLength(60, GridUnitType.Pixel)},
                new ColumnDefinition(){Width= new GridLength(20, GridUnitType.Pixel)} }
        };
        _fixedpricelabel.SetValue(Grid.ColumnProperty, 0);
        _pricegrid.Children.Add(_fixedpricelabel);
        
        _pricevalue.SetValue(Grid.ColumnProperty, 1);
        _pricegrid.Children.Add(_pricevalue);
        
        _markuplabel.SetValue(Grid.ColumnProperty, 2);
        _pricegrid.Children.Add(_markuplabel);
        
        _priceborder = new Border()
        {
            BorderBrush = new SolidColorBrush(Colors.Gray),
            BorderThickness = new Thickness(0.75),
            Margin = new Thickness(5,0,0,0),
            Padding = new Thickness(0),
            Visibility = _productCharge.Chargeable ? Visibility.Visible : Visibility.Hidden,
            Child = _pricegrid
        };

        // All children dock left and LastChildFill is false, so the price border keeps its own
        // width instead of stretching across the rest of the row.
        _dockpanel = new()
        {
            LastChildFill = false
        };
        _chargeable.SetValue(DockPanel.DockProperty, Dock.Left);
        _dockpanel.Children.Add(_chargeable);
        _pricetype.SetValue(DockPanel.DockProperty, Dock.Left);
        _dockpanel.Children.Add(_pricetype);
        _priceborder.SetValue(DockPanel.DockProperty, Dock.Left);
        _dockpanel.Children.Add(_priceborder);
        
        return _dockpanel;
    }

    /// <summary>
    /// Values of the wrong type, including null, fail the pattern match and are ignored. Setting
    /// SelectedIndex or SelectedValue raises the selection handlers when the selection changes, and
    /// those handlers also call CheckChanged.
    /// </summary>
    protected override void SetChildValue(string property, object? value)
    {
        if (property == "Chargeable" && value is bool chargeable)
        {
            _productCharge.Chargeable = chargeable;
            _chargeable.SelectedIndex = chargeable ? 1 : 0;
        }
        else if (property == "Markup" && value is double markup)
        {
            _productCharge.Markup = markup;
            // Markup and Price are both stored, but the box shows only the one matching the
            // current PriceType.
            if (_productCharge.PriceType == ProductPriceType.Markup)
                _pricevalue.Value = markup;
        }
        else if (property == "Price" && value is double price)
        {
            _productCharge.Price = price;
            if (_productCharge.PriceType == ProductPriceType.Fixed)
                _pricevalue.Value = price;
        }
        else if (property == "PriceType" && value is ProductPriceType priceType)
        {
            // The model type is set before the selector, so the SelectionChanged handler reloads
            // the box from the value for this type.
            _productCharge.PriceType = priceType;
            _pricetype.SelectedValue = priceType;
        }
    }

    protected override object GetChildValue(string property)
    {
        if (property == "Chargeable")
            return _productCharge.Chargeable;
        if (property == "Markup")
            return _productCharge.Markup;
        if (property == "Price")
            return _productCharge.Price;
        if (property == "PriceType") 
            return _productCharge.PriceType;
        return null;
    }

    protected override IEnumerable<KeyValuePair<string, object>> GetChildValues()
    {
        yield return new KeyValuePair<string, object>("Chargeable", _productCharge.Chargeable);
        yield return new KeyValuePair<string, object>("Markup", _productCharge.Markup);
        yield return new KeyValuePair<string, object>("Price", _productCharge.Price);
        yield return new KeyValuePair<string, object>("PriceType", _productCharge.PriceType);
    }

    private void _chargeable_Changed(object sender, SelectionChangedEventArgs e)
    {
        _productCharge.Chargeable = _chargeable.SelectedIndex == 1;
        // Hidden, not Collapsed, keeps the layout space, so the row does not shift when
        // chargeability changes.
        _pricetype.Visibility =
            _priceborder.Visibility = _productCharge.Chargeable ? Visibility.Visible : Visibility.Hidden;
        CheckChanged();
    }

    private void _pricetype_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // When nothing is selected, SelectedValue is not a ProductPriceType, and only CheckChanged
        // runs.
        if (_pricetype.SelectedValue is ProductPriceType pricetype)
        {
            // PriceType must change before the box is loaded. Loading raises _pricevalue_Changed,
            // which writes the shown value back into the field of the current type. In the other
            // order, switching from Fixed to Markup with Markup 25 would write 25 into Price.
            _productCharge.PriceType = pricetype;
            _pricevalue.Value = pricetype == ProductPriceType.Markup
                ? _productCharge.Markup
                : _productCharge.Price;
            _fixedpricelabel.Content = _pricetypelabel[pricetype].Item1;
            _markuplabel.Content = _pricetypelabel[pricetype].Item2;
        }
        CheckChanged();
    }

    private void _pricevalue_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // An empty box counts as 0, so clearing it stores a price or markup of 0.
        var val = _pricevalue.Value ?? 0;
        switch (_productCharge.PriceType)
        {
            case ProductPriceType.Fixed:
                _productCharge.Price = val;
                break;
            case ProductPriceType.Markup:
                _productCharge.Markup = val;
                break;
        }
        CheckChanged();
    }

    /// <summary>
    /// Fixed 25-pixel height; int.MaxValue asks for all available width.
    /// </summary>
    public override int DesiredHeight() => 25;
    public override int DesiredWidth() => int.MaxValue;

    public override void SetColor(Color color)
    {
        // One brush is shared by the number box, both labels and the border background; the two
        // combo boxes keep their own.
        var bcolor = new SolidColorBrush(color);
        _pricevalue.Background = bcolor;
        _fixedpricelabel.Background = bcolor;
        _markuplabel.Background = bcolor;
        _priceborder.Background = bcolor;
    }

    public override void SetFocus()
    {
        _pricevalue.Focus();
    }
}
