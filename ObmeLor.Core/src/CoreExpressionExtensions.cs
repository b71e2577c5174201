using System.Collections.Generic;
using Expressive.Expressions;

namespace ObmeLor.Core;

/// <summary>
/// Provides helper-extension methods for CoreExpression functionality
/// </summary>
public static class CoreExpressionExtensions
{
    /// <summary>
    /// Converts the raw evaluation result to T instead of casting it.
    /// </summary>
    public static T Evaluate<T>(this IExpression expression, IDictionary<string, object?> variables)
    {
        return CoreUtils.ChangeType<T>(expression.Evaluate(variables));
    }
}
