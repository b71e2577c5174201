/*
 * Holds a product's sizing: a required unit link, plus pack quantity, length, width, height,
 * weight, a summed value and a hidden size text. Every setter follows one pattern: it returns
 * early on an equal value, reads the old value, writes through SetValue, then raises
 * OnPropertyChanged with the old and new values. EditorSequence sets the editor order, from 1 for
 * Unit to 8 for UnitSize.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// Access follows the ProductDimensionUnit permissions, with delete needing edit rights.
/// </summary>
[EntitySecurity(CanView = typeof(CanView<ProductDimensionUnit>), CanEdit = typeof(CanEdit<ProductDimensionUnit>),
    CanDelete = typeof(CanEdit<ProductDimensionUnit>))]
public class ProductDimensions : Dimensions<ProductDimensionUnitLink, ProductDimensionUnit>
{
    private ProductDimensionUnitLink _unit;

    /// <summary>
    /// Unit is the only required column, and it shows under the caption Sizing without the path
    /// prefix.
    /// </summary>
    [EditorSequence(1)]
    [Caption("Sizing", IncludePath = false)]
    [RequiredColumn]
    public override ProductDimensionUnitLink Unit
    {
        get { return GetValue(typeof(ProductDimensionUnitLink), ref _unit, "Unit"); }
        set
        {
            // object.Equals returns true for the same reference and false when only one side is
            // null before calling the link's own Equals, so assigning null over null returns
            // early.
            if (Equals(_unit, value))
                return;
            object before = Unit;
            SetValue(typeof(ProductDimensionUnitLink), ref _unit, "Unit", value);
            OnPropertyChanged("Unit", before, Unit);
        }
    }

    private double _quantity;

    /// <summary>
    /// Quantity, Length, Width, Height and Weight show in the editor by default, under captions
    /// without the path.
    /// </summary>
    [DoubleEditor(Visible = Visible.Default)]
    [EditorSequence(2)]
    [Caption("Pack Qty", IncludePath = false)]
    public override double Quantity
    {
        get { return GetValue(typeof(double), ref _quantity, "Quantity"); }
        set
        {
            // Plain == on doubles treats 0.0 and -0.0 as equal and returns early. NaN never equals
            // itself, so storing NaN over NaN still writes and notifies.
            if (_quantity == value)
                return;
            object before = Quantity;
            SetValue(typeof(double), ref _quantity, "Quantity", value);
            OnPropertyChanged("Quantity", before, Quantity);
        }
    }

    private double _length;

    [DoubleEditor(Visible = Visible.Default)]
    [EditorSequence(3)]
    [Caption("Length", IncludePath = false)]
    public override double Length
    {
        get { return GetValue(typeof(double), ref _length, "Length"); }
        set
        {
            if (_length == value)
                return;
            object before = Length;
            SetValue(typeof(double), ref _length, "Length", value);
            OnPropertyChanged("Length", before, Length);
        }
    }

    private double _width;

    [DoubleEditor(Visible = Visible.Default)]
    [EditorSequence(4)]
    [Caption("Width", IncludePath = false)]
    public override double Width
    {
        get { return GetValue(typeof(double), ref _width, "Width"); }
        set
        {
            if (_width == value)
                return;
            object before = Width;
            SetValue(typeof(double), ref _width, "Width", value);
            OnPropertyChanged("Width", before, Width);
        }
    }

    private double _height;

    [DoubleEditor(Visible = Visible.Default)]
    [EditorSequence(5)]
    [Caption("Height", IncludePath = false)]
    public override double Height
    {
        get { return GetValue(typeof(double), ref _height, "Height"); }
        set
        {
            if (_height == value)
                return;
            object before = Height;
            SetValue(typeof(double), ref _height, "Height", value);
            OnPropertyChanged("Height", before, Height);
        }
    }

    private double _weight;

    [DoubleEditor(Visible = Visible.Default)]
    [EditorSequence(6)]
    [Caption("Weight", IncludePath = false)]
    public override double Weight
    {
        get { return GetValue(typeof(double), ref _weight, "Weight"); }
        set
        {
            if (_weight == value)
                return;
            object before = Weight;
            SetValue(typeof(double), ref _weight, "Weight", value);
            OnPropertyChanged("Weight", before, Weight);
        }
    }

    private double _value;

    /// <summary>
    /// Value is optional to show, hidden from editing and totalled when summaries are shown.
    /// </summary>
    [DoubleEditor(Visible = Visible.Optional, Editable = Editable.Hidden, Summary = Summary.Sum)]
    [Caption("Value", IncludePath = false)]
    [EditorSequence(7)]
    public override double Value
    {
        get { return GetValue(typeof(double), ref _value, "Value"); }
        set
        {
            if (_value == value)
                return;
            object before = Value;
            SetValue(typeof(double), ref _value, "Value", value);
            OnPropertyChanged("Value", before, Value);
        }
    }

    private string _unitSize;

    /// <summary>
    /// UnitSize is neither shown nor editable in the editor.
    /// </summary>
    [TextBoxEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
    [EditorSequence(8)]
    [Caption("Size", IncludePath = false)]
    public override string UnitSize
    {
        get { return GetValue(typeof(string), ref _unitSize, "UnitSize"); }
        set
        {
            // Ordinal comparison treats strings that differ only in case as different, so such a
            // change is stored and notified; null over null returns early.
            if (string.Equals(_unitSize, value, StringComparison.Ordinal))
                return;
            object before = UnitSize;
            SetValue(typeof(string), ref _unitSize, "UnitSize", value);
            OnPropertyChanged("UnitSize", before, UnitSize);
        }
    }
}
