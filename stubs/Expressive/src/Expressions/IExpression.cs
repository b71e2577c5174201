// Stands in for the Expressive expression library (not served here); hands on to NCalc (NCalcSync) to parse and evaluate.
namespace Expressive.Expressions;

/// <summary>A parsed piece of an expression, such as one parameter of a function call.</summary>
public interface IExpression
{
    object? Evaluate(IDictionary<string, object?> variables);
}
