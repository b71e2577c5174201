namespace ObmeLor.Avalonia.Converters;

public class StringCalculatorFunction : AbstractCalculatorFunction<string, StringCalculatorType>
{
    public string Separator { get; set; }
    /// <summary>
    /// For Append, Separator is placed between the running text and the next value. A null
    /// Separator is treated as empty.
    /// </summary>
    protected override string Calculate(string current, string next, StringCalculatorType type)
    {
        return type switch
        {
            StringCalculatorType.Append => string.Join(Separator, current, next),
            _ => current
        };
    }
}
public class StringCalculator: AbstractCalculator<string, StringCalculatorFunction, StringCalculatorType>
{
    /// <summary>
    /// Reads and writes the separator on the shared Function, so both always hold the same value.
    /// </summary>
    public string Separator
    {
        get => Function.Separator;
        set => Function.Separator = value;
    }
}
