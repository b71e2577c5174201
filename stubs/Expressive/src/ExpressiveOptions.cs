// Stands in for the Expressive expression library (not served here); hands on to NCalc (NCalcSync) to parse and evaluate.
namespace Expressive;

[Flags]
public enum ExpressiveOptions
{
    None = 0,
    /// <summary>Function names and variable names match whatever their case.</summary>
    IgnoreCaseForParsing = 1,
}
