// Stands in for the Expressive expression library (not served here); hands on to NCalc (NCalcSync) to parse and evaluate.
namespace Expressive;

/// <summary>Supplies the values of the variables an expression names.</summary>
public interface IVariableProvider
{
    bool TryGetValue(string variableName, out object? value);
}
