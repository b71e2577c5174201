// Stands in for the Expressive expression library (not served here); hands on to NCalc (NCalcSync) to parse and evaluate.
using System.Globalization;
using NCalc;

namespace Expressive;

/// <summary>
/// A formula such as <c>Round([Width] * [Height], 2)</c> or <c>"Hello " + [Name]</c>: variables
/// stand in square brackets, text in double or single quotes.
/// </summary>
public class Expression
{
    private readonly Context _context;
    private LogicalExpression? _parsed;
    private IReadOnlyCollection<string>? _referencedVariables;

    public Expression(string expression, Context context)
    {
        ExpressionString = expression;
        _context = context;
    }

    public Expression(string expression, ExpressiveOptions options = ExpressiveOptions.None)
        : this(expression, new Context(options))
    {
    }

    public string ExpressionString { get; }

    /// <summary>The names of the variables the formula uses. The formula is parsed here first, so a
    /// string that does not parse throws.</summary>
    public IReadOnlyCollection<string> ReferencedVariables => _referencedVariables ??= Parse();

    public object? Evaluate(IDictionary<string, object?> variables)
    {
        _ = ReferencedVariables;
        return _context.Evaluate(_parsed!, variables);
    }

    /// <summary>Asks <paramref name="provider"/> for each variable the formula uses.</summary>
    public object? Evaluate(IVariableProvider provider)
    {
        var variables = new Dictionary<string, object?>();
        foreach (var name in ReferencedVariables)
            if (provider.TryGetValue(name, out var value))
                variables[name] = value;
        return Evaluate(variables);
    }

    internal static bool IsNull(string name) => string.Equals(name, "null", StringComparison.OrdinalIgnoreCase);

    private IReadOnlyCollection<string> Parse()
    {
        var expression = new NCalc.Expression(ExpressionString, CultureInfo.InvariantCulture);
        var parsed = expression.GetLogicalExpression();
        var names = expression.GetParameterNames().Where(x => !IsNull(x))
            .Distinct(_context.IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal).ToArray();
        // NCalc also reads a bare word as a variable; here a variable is only written as [Name].
        var bare = names.FirstOrDefault(x => !ExpressionString.Contains($"[{x}]"));
        if (bare is not null)
            throw new FormatException($"Unrecognised token '{bare}' in '{ExpressionString}'.");
        _parsed = parsed;
        return names;
    }
}
