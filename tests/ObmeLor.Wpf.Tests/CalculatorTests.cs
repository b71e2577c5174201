using ObmeLor.WPF;
using Xunit;

namespace ObmeLor.Wpf.Tests;

public class CalculatorTests
{
    [Fact]
    public void FunctionsFoldLeftToRightByType()
    {
        var numbers = new DoubleCalculatorFunction();
        // Values fold left to right: 100 - 30 - 20 = 50 and 2 * 3 * 4 = 24.
        Assert.Equal(50, numbers.Calculate([100, 30, 20], NumericCalculatorType.Subtraction));
        Assert.Equal(24, numbers.Calculate([2, 3, 4], NumericCalculatorType.Product));
        Assert.Equal(7, new IntegerCalculatorFunction().Calculate([3, 7, 5], NumericCalculatorType.Maximum));
        // An empty list sums to 0.
        Assert.Equal(0, numbers.Calculate([], NumericCalculatorType.Sum));

        var strings = new StringCalculatorFunction { Separator = ", " };
        Assert.Equal("a, b, c", strings.Calculate(["a", "b", "c"], StringCalculatorType.Concatenate));
    }

    [Fact]
    public void ArrayConvertersParseCommaListsAndFallBackToEmpty()
    {
        var converter = new IntegerArrayConverter();
        Assert.Equal(new[] { 1, 2, 3 }, converter.ConvertFrom(null, null, "1,2,3"));
        // One bad item empties the whole result, and a value that is not a string also gives an
        // empty array.
        Assert.Empty((int[])converter.ConvertFrom(null, null, "1,x")!);
        Assert.Empty((int[])converter.ConvertFrom(null, null, 5)!);
    }
}
