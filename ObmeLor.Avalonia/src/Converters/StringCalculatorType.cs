/*
 * String operations for the calculator; Append is the only member.
 */
namespace ObmeLor.Avalonia.Converters;

public enum StringCalculatorType
{
    Append
}
