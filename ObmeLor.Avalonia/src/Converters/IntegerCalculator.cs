/*
 * Integer versions of the calculator step, of the text-to-array converter for Constants and of the
 * calculator that joins them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ObmeLor.Avalonia.Converters;

public class IntegerCalculatorFunction: AbstractCalculatorFunction<int, NumericCalculatorType>
{
    /// <summary>
    /// Follows the same rules as the double step but with integer arithmetic; for example, Minimum
    /// with 7 and 4 gives 4, and Subtraction gives 3.
    /// </summary>
    protected override int Calculate(int current, int next, NumericCalculatorType type)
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
public class IntegerArrayConverter: AbstractNumericArrayConverter<int>
{
    protected override int[] Convert(IEnumerable<string> values)
    {
        // int.Parse throws on text such as 1.5 that is not a whole number.
        return values.Select(int.Parse).ToArray();
    }
}

public class IntegerCalculator : AbstractNumericCalculator<int, IntegerCalculatorFunction>
{
    [TypeConverter(typeof(IntegerArrayConverter))]
    public override int[] Constants { get; set; }
}
