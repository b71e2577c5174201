/*
 * Binding calculators that combine several bound values into one with a chosen operation. Each
 * function class defines how a current value and the next value combine for a given calculator
 * type. The numeric calculators put XAML-set Constants in front of the bound values before passing
 * everything to the base calculator. The string calculator joins values with a Separator stored on
 * its function object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Syncfusion.Data.Extensions;

namespace ObmeLor.WPF;

public abstract class AbstractNumericCalculator<TValue, TFunction>: AbstractCalculator<TValue, TFunction, NumericCalculatorType> where TFunction: AbstractCalculatorFunction<TValue, NumericCalculatorType>, new()
{

    public abstract TValue[] Constants {get; set;}

    protected override TValue Convert(IEnumerable<TValue> value, object parameter = null)
    {
        // Reuses the sequence when it is already an array, so it is not enumerated twice.
        var values = value as TValue[] ?? value.ToArray();

        // Constants come first, so with Constants [10] and values [3, 2] the base receives 10, 3,
        // 2. Order matters for Subtraction, which computes current minus next.
        var total = Constants == null ? values : Constants.Concat(values.ToArray());
        
        return base.Convert(total, parameter);
    }
}

public class DoubleCalculatorFunction : AbstractCalculatorFunction<double, NumericCalculatorType>
{
    /// <summary>
    /// Any calculator type outside the five listed leaves current unchanged.
    /// </summary>
    protected override double Calculate(double current, double next, NumericCalculatorType type)
    {
        return type switch
        {
            NumericCalculatorType.Sum => current + next,
            NumericCalculatorType.Product => current * next,
            NumericCalculatorType.Subtraction => current - next,
            NumericCalculatorType.Maximum => current > next ? current: next,
            NumericCalculatorType.Minimum => current < next ? current : next,
            _ => current,
        };
    }
}

public class DoubleArrayConverter : AbstractNumericArrayConverter<double>
{

    protected override double[] Convert(IEnumerable<string> values)
    {
        // double.Parse uses the current culture and throws FormatException on text it cannot read,
        // for example an empty entry.
        return values.Select(double.Parse).ToArray();
    }
}


public class DoubleCalculator: AbstractNumericCalculator<double, DoubleCalculatorFunction>
{
    /// <summary>
    /// The TypeConverter lets XAML set Constants from a single attribute string, which
    /// DoubleArrayConverter turns into a double array.
    /// </summary>
    [TypeConverter(typeof(DoubleArrayConverter))]
    public override double[] Constants { get; set; }
}

public class IntegerCalculatorFunction : AbstractCalculatorFunction<int, NumericCalculatorType>
{
    protected override int Calculate(int current, int next, NumericCalculatorType type)
    {

        // int Sum and Product wrap silently on overflow unless the build enables checked
        // arithmetic.
        return type switch
        {
            NumericCalculatorType.Sum => current + next,
            NumericCalculatorType.Product => current * next,
            NumericCalculatorType.Subtraction => current - next,
            NumericCalculatorType.Maximum => current > next ? current: next,
            NumericCalculatorType.Minimum => current < next ? current : next,
            _ => current,
        };
    }
}

public class IntegerArrayConverter : AbstractNumericArrayConverter<int>
{

    protected override int[] Convert(IEnumerable<string> values)
    {
        // int.Parse throws on non-integer text such as "1.5".
        return values.Select(int.Parse).ToArray();
    }
}

public class IntegerCalculator: AbstractNumericCalculator<int, IntegerCalculatorFunction>
{
    [TypeConverter(typeof(IntegerArrayConverter))]
    public override int[] Constants { get; set; }

}

public class StringCalculatorFunction : AbstractCalculatorFunction<string, StringCalculatorType>
{

    public string Separator { get; set; }
    
    protected override string Calculate(string current, string next, StringCalculatorType type)
    {

        return type switch
        {
            StringCalculatorType.Concatenate => string.Join(Separator, [current, next]),
            _ => current,
        };
        
    }
}

public class StringCalculator: AbstractCalculator<string, StringCalculatorFunction, StringCalculatorType>
{

    /// <summary>
    /// The value is stored on the Function instance, not on the calculator, so it takes effect only
    /// through that function object.
    /// </summary>
    public string Separator
    {
        get => Function.Separator;
        set => Function.Separator = value;
    }

}
