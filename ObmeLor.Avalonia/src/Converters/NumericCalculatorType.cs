/*
 * Numeric operations: sum, product, subtraction, maximum or minimum.
 */
namespace ObmeLor.Avalonia.Converters;

public enum NumericCalculatorType
{ 
    Sum,
    Product,
    Subtraction,
    Maximum,
    Minimum
}
