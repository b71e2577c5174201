// Stands in for the Expressive expression library (not served here); hands on to NCalc (NCalcSync) to parse and evaluate.
using Expressive.Exceptions;
using Expressive.Expressions;

namespace Expressive.Functions;

/// <summary>A function that expressions call by <see cref="Name"/> once it is registered with a <see cref="Context"/>.</summary>
public abstract class FunctionBase
{
    public abstract string Name { get; }

    /// <summary>The variables of the evaluation that is calling this function.</summary>
    protected IDictionary<string, object?> Variables { get; private set; } = new Dictionary<string, object?>();

    public abstract object? Evaluate(IExpression[] parameters, Context context);

    internal object? Call(IExpression[] parameters, IDictionary<string, object?> variables, Context context)
    {
        Variables = variables;
        return Evaluate(parameters, context);
    }

    /// <summary>
    /// Throws unless there are at least <paramref name="minimumCount"/> parameters and, when
    /// <paramref name="expectedCount"/> is not -1, at most <paramref name="expectedCount"/>.
    /// </summary>
    protected void ValidateParameterCount(IExpression[] parameters, int expectedCount, int minimumCount)
    {
        if (parameters.Length < minimumCount || (expectedCount != -1 && parameters.Length > expectedCount))
            throw new ParameterCountMismatchException(
                $"{Name}() takes {(expectedCount == -1 ? $"at least {minimumCount}" : minimumCount == expectedCount ? $"{expectedCount}" : $"{minimumCount} to {expectedCount}")} parameters, not {parameters.Length}");
    }
}
