/*
 * Double versions of the calculator step, of the text-to-array converter for Constants and of the
 * calculator that joins them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ObmeLor.Avalonia.Converters;

public class DoubleCalculatorFunction: AbstractCalculatorFunction<double, NumericCalculatorType>
{
    /// <summary>
    /// Combines the running result with the next value; for example, Maximum with 2 and 5 gives 5,
    /// and an unrecognised type returns the running result unchanged.
    /// </summary>
    protected override double Calculate(double current, double next, NumericCalculatorType type)
    {
        return type switch
        {
            NumericCalculatorType.Sum => current + next,
            NumericCalculatorType.Product => current * next,
            NumericCalculatorType.Subtraction => current - next,
            NumericCalculatorType.Maximum => current > next ? current : next,
            NumericCalculatorType.Minimum => current < next ? current : next,
            _ => current
        };
    }
}

public class DoubleArrayConverter: AbstractNumericArrayConverter<double>
{
    protected override double[] Convert(IEnumerable<string> values)
    {
        // double.Parse throws on text that is not a number.
        return values.Select(double.Parse).ToArray();
    }
}

public class DoubleCalculator: AbstractNumericCalculator<double, DoubleCalculatorFunction>
{
    [TypeConverter(typeof(DoubleArrayConverter))]
    public override double[] Constants { get; set; }
}
