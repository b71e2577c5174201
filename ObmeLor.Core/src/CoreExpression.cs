/*
 * Wraps an Expressive expression compiled against one static Context that holds every function
 * registered through RegisterFunction, including the built-ins added by the static constructor.
 * The constructor first parses the string as a formula. If that parse fails, it rewrites the
 * string as a text template with bracketed variables and parses that instead. Evaluate runs the
 * expression against a variable dictionary or provider and, when ReturnType is set, converts the
 * result with CoreUtils.ChangeType. The generic and Try variants then narrow that result to T.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using Expressive;
using Expressive.Exceptions;

namespace ObmeLor.Core;

public class CoreExpression
{

    private Expression Expression;

    public bool IsValid
    {
        get
        {
            // Reading ReferencedVariables is what brings a parse failure to light, so any
            // exception thrown here makes the expression count as invalid.
            try
            {
                return Expression.ReferencedVariables != null;
            }
            catch
            {
                return false;
            }
        }
    }

    public string? ExpressionString { get; set; }
     
    public IReadOnlyCollection<string> ReferencedVariables => Expression.ReferencedVariables;

    /// <summary>
    /// The return type of this CoreExpression. If set, the return type of <see cref="Evaluate"/> will have
    /// this type.
    /// </summary>
    protected virtual Type? ReturnType { get; } = null;
    
    public CoreExpression(string expressionString, Type? returnType = null)
    {
        Expression = new Expression(expressionString, _context);
        ExpressionString = expressionString;
        ReturnType = returnType;

        // The fallback treats the input as literal text with bracketed variables spliced in:
        // "Hello [Name]" becomes "\"Hello \"+[Name]+\"\"", and stripping +"" then leaves "\"Hello
        // \"+[Name]".
        if (!IsValid)
        {
            // Preprocess for text format
            var processed = "\"" + expressionString + "\"";
            var regex = new Regex(@"\[(.*?)\]");
            var matches = regex.Matches(expressionString);
            // Replace rewrites every occurrence at once, so Distinct keeps a repeated bracket such
            // as a second [Name] from being wrapped a second time.
            foreach (var match in matches.Cast<Match>().Select(m => m.Value).Distinct())
            {
                processed = processed.Replace($"{match}", $"\"+{match}+\"");
            }
            processed = processed.Replace("+\"\"", "");
            // This reparse gets only the parsing options, not the shared _context.
            Expression = new Expression(processed, options: ExpressiveOptions.IgnoreCaseForParsing);
        }
    }
    
    public object? Evaluate(Dictionary<string, object?> variables)
    {
        var result = Expression.Evaluate(variables);
        // ReturnType is virtual, so a subclass override decides the conversion target here, not
        // only the constructor argument.
        if (ReturnType is not null)
        {
            return CoreUtils.ChangeType(result, ReturnType);
        }

        return result;
    }
    public object? Evaluate(IVariableProvider provider)
    {
        var result = Expression.Evaluate(provider);
        if (ReturnType is not null)
        {
            return CoreUtils.ChangeType(result, ReturnType);
        }

        return result;
    }

    [return: MaybeNull]
    public T Evaluate<T>(IVariableProvider provider)
    {
        var result = Evaluate(provider);
        // A result that is null or not a T yields default(T) instead of throwing.
        if (result is T typed)
        {
            return typed;
        }

        return default;
    }

    public Result<T, Exception> TryEvaluate<T>(IVariableProvider provider)
    {
        try
        {
            var result = Evaluate(provider);
            if (result is T typed)
            {
                return Result.Ok(typed);
            }

            // A result that is not a T is still Ok and carries default(T). Only exceptions from
            // evaluation or conversion become Error.
            return Result.Ok<T>(default);
        }
        catch (Exception e)
        {
            return Result.Error(e);
        }
    }

    public static List<string> GetModelVariables(Type modelType)
    {
        // Sorting gives callers a stable alphabetical list regardless of the order in which
        // Properties yields them.
        var result = DatabaseSchema.Properties(modelType).Select(x => x.Name).ToList();
        result.Sort();
        return result;
    }

    public static List<string> GetModelVariables<TModel>() where TModel: IExpressionModel
    {
        return GetModelVariables(typeof(TModel));
    }

    public static List<CoreExpressionFunction> Functions = new();

    /// <summary>
    /// Each registration goes into both the public Functions list and the shared context, with no
    /// duplicate check in the list.
    /// </summary>
    public static void RegisterFunction<T>() where T: CoreExpressionFunction, new()
    {
        var func = new T();
        Functions.Add(func);
        _context.RegisterFunction(func);
    }

    public static void RegisterFunction(string name, string description, string group, string[] parameters,
        CoreExpressionFunctor.EvaluateDelegate function)
    {
        var func = new CoreExpressionFunctor(function, name, description, group, parameters, null);
        Functions.Add(func);
        _context.RegisterFunction(func);
    }

    /// <summary>
    /// Static field initializers run before this body, so _context already exists when the built-in
    /// functions register.
    /// </summary>
    static CoreExpression()
    {
        RegisterFunction<FormatFunction>();
        RegisterFunction<Client_LoadDocumentFunction>();
        DateFunctions.Register();
        ArrayFunctions.Register();
    }

    private static Context _context = new Context(ExpressiveOptions.IgnoreCaseForParsing);
}
