/*
 * Abstract entity that holds a sizing unit link plus quantity, length, width, height and weight,
 * and keeps the derived Value and UnitSize filled in through IDimensions.Calculate. Init forwards
 * edits of the unit's ID, Formula and Format into DoPropertyChanged as "Unit.*" names.
 * DoPropertyChanged matches each changed name against static column descriptors and recalculates
 * with the incoming value swapped in. The shared bCalculating flag stops nested recalculation
 * while a calculation or Set is running. The CopyFrom overloads fill fields with observing turned
 * off by default.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// TLink and TUnit need parameterless constructors, so a concrete subclass can supply the unit link
/// and its unit type.
/// </summary>
public abstract class Dimensions<TLink, TUnit> 
    : EnclosedEntity,
        IDimensions
    where TLink : DimensionUnitLink<TUnit>, new()
    where TUnit: DimensionUnit, new()
{
    [EditorSequence(1)]
    [RequiredColumn]
    [Caption("Sizing", IncludePath = false)]
    public abstract TLink Unit { get; set; }

    [DoubleEditor(Visible = Visible.Default)]
    [EditorSequence(2)]
    [Caption("Quantity", IncludePath = false)]
    [RequiredColumn]
    public abstract double Quantity { get; set; }

    [DoubleEditor(Visible = Visible.Default)]
    [EditorSequence(3)]
    [Caption("Length", IncludePath = false)]
    [RequiredColumn]
    public abstract double Length { get; set; }

    [DoubleEditor(Visible = Visible.Default)]
    [EditorSequence(4)]
    [Caption("Width", IncludePath = false)]
    [RequiredColumn]
    public abstract double Width { get; set; }
    
    [DoubleEditor(Visible = Visible.Default)]
    [EditorSequence(5)]
    [Caption("Height", IncludePath = false)]
    [RequiredColumn]
    public abstract double Height { get; set; }

    [DoubleEditor(Visible = Visible.Default)]
    [EditorSequence(6)]
    [Caption("Weight", IncludePath = false)]
    [RequiredColumn]
    public abstract double Weight { get; set; }
    
    /// <summary>
    /// Value can be shown but not edited, because Calculate writes it from the other fields.
    /// </summary>
    [DoubleEditor(Visible = Visible.Optional, Editable = Editable.Disabled)]
    [Caption("Value", IncludePath = false)]
    [EditorSequence(7)]
    [RequiredColumn]
    public abstract double Value { get; set; }
    
    /// <summary>
    /// UnitSize is hidden and read-only in the editor, and is also written only by calculation or
    /// copying.
    /// </summary>
    [TextBoxEditor(Visible = Visible.Hidden, Editable = Editable.Disabled)]
    [EditorSequence(8)]
    [Caption("Unit Size", IncludePath = false)]
    [RequiredColumn]
    public abstract string UnitSize { get; set; }

    /// <summary>
    /// Gets the DimensionUnit that the DimensionUnitLink is associated with.
    /// </summary>
    public IDimensionUnit GetUnit() => this.Unit;

    /// <summary>
    /// Gets the dimensions unit via the IDimensions interface.
    /// </summary>
    IDimensionUnit IDimensions.Unit => this.Unit;

    /// <summary>
    /// These are static fields of a generic class, so each closed Dimensions type has its own set.
    /// DoPropertyChanged asks each descriptor whether a changed property name refers to its member.
    /// </summary>
    private static Column<Dimensions<TLink, TUnit>> unitid = new Column<Dimensions<TLink, TUnit>>(x => x.Unit.ID);
    private static Column<Dimensions<TLink, TUnit>> quantity = new Column<Dimensions<TLink, TUnit>>(x => x.Quantity);
    private static Column<Dimensions<TLink, TUnit>> length = new Column<Dimensions<TLink, TUnit>>(x => x.Length);
    private static Column<Dimensions<TLink, TUnit>> width = new Column<Dimensions<TLink, TUnit>>(x => x.Width);
    private static Column<Dimensions<TLink, TUnit>> height = new Column<Dimensions<TLink, TUnit>>(x => x.Height);
    private static Column<Dimensions<TLink, TUnit>> weight = new Column<Dimensions<TLink, TUnit>>(x => x.Weight);
    private static Column<Dimensions<TLink, TUnit>> sizeformula = new Column<Dimensions<TLink, TUnit>>(x => x.Unit.Formula);
    private static Column<Dimensions<TLink, TUnit>> sizeformat = new Column<Dimensions<TLink, TUnit>>(x => x.Unit.Format);

    protected override void Init()
    {
        base.Init();
        // Only ID, Formula and Format edits are forwarded, so changing the unit's Code or
        // Description triggers no recalculation. The "before" value is looked up under the same
        // "Unit.X" key and falls back to the default when no original was recorded.
        Unit.PropertyEdited += (s, e) =>
        {
            if (e.PropertyName == "ID")
            {
                DoPropertyChanged($"Unit.{e.PropertyName}", OriginalValueList.GetValueOrDefault($"Unit.{e.PropertyName}"), Unit.ID);
            }
            else if (e.PropertyName == "Formula")
            {
                DoPropertyChanged($"Unit.{e.PropertyName}", OriginalValueList.GetValueOrDefault($"Unit.{e.PropertyName}"), Unit.Formula);
            }
            else if (e.PropertyName == "Format")
            {
                DoPropertyChanged($"Unit.{e.PropertyName}", OriginalValueList.GetValueOrDefault($"Unit.{e.PropertyName}"), Unit.Format);
            }
        };
    }

    /// <summary>
    /// Re-entry guard shared by DoPropertyChanged and Set.
    /// </summary>
    private bool bCalculating = false;
    protected override void DoPropertyChanged(string name, object before, object after)
    {
        // The base notification runs before the guard, so nested changes are still reported even
        // when recalculation is skipped.
        base.DoPropertyChanged(name, before, after);
        
        if (bCalculating) return;
        
        bCalculating = true;
        try
        {
            // The edited member's argument is replaced with the new value, and the rest use
            // current state. For example, if Length changes from 2 to 3, Calculate gets (Quantity,
            // 3, Width, Height, Weight, Formula, Format). A non-string after for Formula or Format
            // becomes null through the as cast.
            if (unitid.IsEqualTo(name))
                (this as IDimensions).Calculate(Quantity, Length, Width, Height, Weight, Unit.Formula, Unit.Format);
            else if (quantity.IsEqualTo(name))
                (this as IDimensions).Calculate(after, Length, Width, Height, Weight, Unit.Formula, Unit.Format);
            else  if (length.IsEqualTo(name))
                (this as IDimensions).Calculate(Quantity, after, Width, Height, Weight, Unit.Formula, Unit.Format);
            else if (width.IsEqualTo(name))
                (this as IDimensions).Calculate(Quantity, Length, after, Height, Weight, Unit.Formula, Unit.Format);
            else if (height.IsEqualTo(name))
                (this as IDimensions).Calculate(Quantity, Length, Width, after, Weight, Unit.Formula, Unit.Format);
            else if (weight.IsEqualTo(name))
                (this as IDimensions).Calculate(Quantity, Length, Width, Height, after, Unit.Formula, Unit.Format);
            else if (sizeformula.IsEqualTo(name))
                (this as IDimensions).Calculate(Quantity, Length, Width, Height, Weight, after as string, Unit.Format);
            else if (sizeformat.IsEqualTo(name))
                (this as IDimensions).Calculate(Quantity, Length, Width, Height, Weight, Unit.Formula, after as string);
            
            // Don't recalculate on value and unitsize changes - the calculate function will put these in.
        }
        finally
        {
            // Reset in finally, so an exception from Calculate does not leave recalculation
            // switched off.
            bCalculating = false;
        }
    }

    /// <summary>
    /// Copies the unit's fields one by one into the existing link instead of replacing it. With the
    /// guard raised, the many property writes below do not each recalculate; one Calculate at the
    /// end uses the passed-in arguments.
    /// </summary>
    public void Set(IDimensionUnit unit, double quantity, double length, double width, double height, double weight)
    {
        bCalculating = true;
        try
        {
            // Copy the unit values to the sub-object, without actually copying/synchronising the object itself
            Unit.ID = unit.ID;
            Unit.HasQuantity = unit.HasQuantity;
            Unit.HasLength = unit.HasLength;
            Unit.HasWidth = unit.HasWidth;
            Unit.HasHeight = unit.HasHeight;
            Unit.HasWeight = unit.HasWeight;
            Unit.Code = unit.Code;
            Unit.Description = unit.Description;
            Unit.Formula = unit.Formula;
            Unit.Format = unit.Format;
            
            // The rest, set the quantity/lengths etc.
            Quantity = quantity;
            Length = length;
            Width = width;
            Height = height;
            Weight = weight;

            (this as IDimensions).Calculate(quantity, length, width, height, weight, unit.Formula, unit.Format);
        }
        finally
        {
            bCalculating = false;
        }
        
    }

    /// <summary>
    /// Recomputes Value and UnitSize from the current state, for cases where no property change
    /// triggered it.
    /// </summary>
    public void CalculateValueAndUnitSize()
    {
        (this as IDimensions).Calculate(Quantity, Length, Width, Height, Weight, Unit.Formula, Unit.Format);
    }

    /// <summary>
    /// Copy the data from an object that implements <see cref="IBaseDimensions"/>
    /// </summary>
    public void CopyFrom(IBaseDimensions source, bool observing = false)
    {
        // With the default observing = false, observation is switched off for the copy and back on
        // afterwards. Passing true leaves it as it is. This overload leaves Unit, Value and
        // UnitSize unchanged.
        if(!observing) SetObserving(false);

        Quantity = source.Quantity;
        Length = source.Length;
        Width = source.Width;
        Height = source.Height;
        Weight = source.Weight;
        
        if(!observing) SetObserving(true);
    }
    
    public void CopyFrom(IDimensions source, bool observing = false)
    {
        if(!observing) SetObserving(false);
        
        // ID is assigned before Synchronise copies the rest of the source unit. Value and UnitSize
        // are then copied directly instead of being recalculated.
        Unit.ID = source.GetUnit().ID; Unit.Synchronise(source.GetUnit());
        Quantity = source.Quantity;
        Length = source.Length;
        Width = source.Width;
        Height = source.Height;
        Weight = source.Weight;
        Value = source.Value;
        UnitSize = source.UnitSize;
        
        if(!observing) SetObserving(true);
    }

    public override string ToString()
    {
        // Example: Value 12.3456, UnitSize "m3", Quantity 2 and the rest 0 give "12.346 m3,
        // Quantity: 2, ", which is trimmed to "12.346 m3, Quantity: 2". A blank UnitSize replaces
        // the whole text so far with "Empty unitsize", dropping the Value, and later fields are
        // appended straight after it.
        var result = Value != 0 ? Math.Round(Value,3).ToString() : "";
        result = !string.IsNullOrWhiteSpace(UnitSize) ? result + " " + UnitSize + ", " : "Empty unitsize";
        result = Quantity != 0 ? result + "Quantity: " + Quantity + ", " : result;
        result = Length != 0 ? result + "Length: " + Length + ", " : result;
        result = Width != 0 ? result + "Width: " + Width + ", " : result;
        result = Height != 0 ? result + "Height: " + Height + ", " : result;
        result = Weight != 0 ? result + "Weight: " + Weight : result;
        // Weight adds no separator, so only a trailing ", " from an earlier field needs removing.
        if (result.EndsWith(", "))
            result = result.Remove(result.Length - 2);
        return result;
    }

    /// <summary>
    /// Any IDimensions implementation can compare equal. Value and UnitSize are ignored, and the
    /// five measures use IsEffectivelyEqual instead of ==.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is not IDimensions dimensions) return false;
        return Unit.ID == dimensions.Unit.ID &&
               Quantity.IsEffectivelyEqual(dimensions.Quantity) &&
               Length.IsEffectivelyEqual(dimensions.Length) &&
               Width.IsEffectivelyEqual(dimensions.Width) &&
               Height.IsEffectivelyEqual(dimensions.Height) &&
               Weight.IsEffectivelyEqual(dimensions.Weight);
    }

    public override int GetHashCode()
    {
        // Combines the same unit ID and five measures that Equals compares.
        return HashCode.Combine(Unit.ID, Quantity, Length, Width, Height, Weight);
    }
}
