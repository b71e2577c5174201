/*
 * A typed variant of CoreExpression. Its ReturnType override makes every base evaluation convert
 * to TReturn, and any result that is still not a TReturn becomes default. Evaluate(TModel) reads
 * each referenced variable from the model's properties and wraps the outcome in a Result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Expressive;

namespace ObmeLor.Core;

/// <summary>
/// A strongly-typed CoreExpression that takes a specific model type as an argument, and
/// has a specific return type.
/// </summary>
/// <typeparam name="TModel"></typeparam>
/// <typeparam name="TReturn"></typeparam>
public class CoreExpression<TModel, TReturn>: CoreExpression where TModel: IExpressionModel<TReturn>
{
    /// <summary>
    /// Base Evaluate reads this override, so conversion to TReturn happens even though the base
    /// constructor receives no return type.
    /// </summary>
    protected override Type ReturnType => typeof(TReturn);

    public CoreExpression(string expressionString) : base(expressionString)
    {
    }

    [return: MaybeNull]
    public new TReturn Evaluate(Dictionary<string, object?> variables)
    {
        if (base.Evaluate(variables) is TReturn returnValue)
        {
            return returnValue;
        }

        return default;
    }

    [return: MaybeNull]
    public new TReturn Evaluate(IVariableProvider provider)
    {
        if (base.Evaluate(provider) is TReturn returnValue)
        {
            return returnValue;
        }

        return default;
    }
    
    public Result<TReturn, Exception> Evaluate(TModel model)
    {
        var variables = new Dictionary<string, object?>();
        // Only names the expression references are read from the model. These reads sit outside
        // the try, so their exceptions propagate instead of becoming Error.
        foreach (var variable in ReferencedVariables)
        {
            variables[variable] = CoreUtils.GetPropertyValue(model, variable);
        }
        try
        {
            if (base.Evaluate(variables) is TReturn returnValue)
            {
                return Result.Ok(returnValue);
            }
            return Result.Ok<TReturn>(default);
        }
        catch (Exception e)
        {
            return Result.Error(e);
        }
    }
}
