/*
 * Declares the options for matching and calculating, plus the signature of a converter event.
 */
namespace ObmeLor.WPF;

public enum MatchComparison
{
    EqualTo,
    NotEqualTo
}

public enum MatchType
{
    Any,
    All
}

public enum NumericCalculatorType
{
    Sum,
    Product,
    Subtraction,
    Maximum,
    Minimum
}

public enum StringCalculatorType
{
    Append,
    /// <summary>
    /// An alias that equals Append, so both names select the same mode.
    /// </summary>
    Concatenate = Append
}

public delegate void UtilityCoverterEvent(object sender, UtilityConverterEventArgs args);
