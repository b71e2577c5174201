/*
 * Extends the base dimensions with a unit, a numeric Value and a UnitSize text, and gives default
 * methods that fill those two from the unit's Formula and Format.
 */
namespace Selnoto.Classes;
using ObmeLor.Core;

public interface IDimensions: IBaseDimensions
{
    public IDimensionUnit Unit { get; }
    public IDimensionUnit GetUnit();
    public double Value { get; set; }
    public string UnitSize { get; set; }

    public void Calculate(object quantity, object length, object width, object height, object weight, string formula, string format)
    {
        // Each result is assigned only when Dimensions.Evaluate reports success, so a failing
        // expression leaves the previous Value or UnitSize unchanged.
        if (Dimensions.Evaluate<double>(formula, quantity, length, width, height, weight, out var value))
            Value = value;
        if (Dimensions.Evaluate<string>(format, quantity, length, width, height, weight, out var formatted))
            UnitSize = formatted;
    }

    public void CalculateValueAndUnitSize()
    {
        Calculate(Quantity, Length, Width, Height, Weight, Unit.Formula, Unit.Format);
    }

    public void Set(IDimensionUnit unit, double quantity, double length, double width, double height, double weight);

    public void CopyFrom(IDimensions source, bool observing = false);
}
