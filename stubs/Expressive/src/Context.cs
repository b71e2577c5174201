// Stands in for the Expressive expression library (not served here); hands on to NCalc (NCalcSync) to parse and evaluate.
using System.Globalization;
using Expressive.Expressions;
using Expressive.Functions;
using NCalc;
using NCalc.Helpers;

namespace Expressive;

/// <summary>
/// The options and functions shared by the expressions built with it. Function names match
/// whatever their case; <see cref="ExpressiveOptions.IgnoreCaseForParsing"/> makes variable names
/// do so too.
/// </summary>
public class Context
{
    private readonly Dictionary<string, Func<IExpression[], IDictionary<string, object?>, object?>> _functions;

    internal bool IgnoreCase { get; }

    public Context(ExpressiveOptions options)
    {
        IgnoreCase = options.HasFlag(ExpressiveOptions.IgnoreCaseForParsing);
        _functions = BuiltInFunctions.All.ToDictionary(x => x.Key,
            x => (Func<IExpression[], IDictionary<string, object?>, object?>)((parameters, variables) =>
                x.Value(parameters.Select(p => p.Evaluate(variables)).ToArray())),
            StringComparer.OrdinalIgnoreCase);
    }

    public void RegisterFunction(FunctionBase function)
    {
        _functions[function.Name] = (parameters, variables) => function.Call(parameters, variables, this);
    }

    internal object? Evaluate(LogicalExpression expression, IDictionary<string, object?> variables)
    {
        var evaluation = new NCalc.Expression(expression,
            ExpressionOptions.IgnoreCaseAtBuiltInFunctions | ExpressionOptions.AllowNullParameter,
            new ExpressionContext(), CultureInfo.InvariantCulture, null);
        evaluation.EvaluateParameter += (name, args) => args.Result = Variable(variables, name);
        evaluation.EvaluateFunction += (name, args) =>
        {
            if (_functions.TryGetValue(name, out var function))
                args.Result = function(args.Parameters.Select(x => (IExpression)new Parameter(x, this)).ToArray(), variables);
        };
        // + joins text when either side is a string, and adds otherwise.
        evaluation.EvaluateBinary += args =>
        {
            if (args.BinaryExpression.Type != BinaryExpressionType.Plus)
                return;
            var (left, right) = (args.LeftValue(), args.RightValue());
            args.Result = left is string || right is string
                ? string.Concat(left, right)
                : EvaluationHelper.Plus(left, right, evaluation.EvaluationOptions, CultureInfo.InvariantCulture);
        };
        return evaluation.Evaluate();
    }

    /// <summary>A variable that is not given throws; the bare word null stands for no value.</summary>
    private object? Variable(IDictionary<string, object?> variables, string name)
    {
        if (variables.TryGetValue(name, out var value))
            return value;
        var key = IgnoreCase ? variables.Keys.FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)) : null;
        if (key is not null)
            return variables[key];
        if (Expression.IsNull(name))
            return null;
        throw new ArgumentException($"The variable '{name}' has no value.");
    }

    private sealed class Parameter(LogicalExpression expression, Context context) : IExpression
    {
        public object? Evaluate(IDictionary<string, object?> variables) => context.Evaluate(expression, variables);
    }
}
