/*
 * Adds group, description and parameter-signature metadata to Expressive functions so they can be
 * listed and described. CoreExpressionFunctor wraps a delegate and its metadata, checks the
 * argument count, then hands the arguments, the base class's Variables and the context to the
 * delegate. FormatFunction evaluates its first argument as a composite format string and each
 * later argument as a value, then joins them with string.Format.
 */
using System.Collections.Generic;
using System.Linq;
using Expressive;
using Expressive.Expressions;
using Expressive.Functions;

namespace ObmeLor.Core
{
    public abstract class CoreExpressionFunction : FunctionBase
    {
        public abstract string Group { get; }

        public abstract string Description { get; }

        public abstract string[] Parameters { get; }
    }
    
    public class CoreExpressionFunctor : CoreExpressionFunction
    {
        /// <summary>
        /// Delegates receive the unevaluated argument expressions and must call Evaluate on them
        /// with the supplied variables themselves.
        /// </summary>
        public delegate object EvaluateDelegate(IExpression[] parameters,
            IDictionary<string, object?> variables,
            Context context);

        public EvaluateDelegate Function { get; set; }

        private string _name;

        public override string Name => _name;

        private string _description;

        public override string Description => _description;

        private string _group;

        public override string Group => _group;

        private string[] _parameters;

        public override string[] Parameters => _parameters;

        private int minParameters;
        
        public CoreExpressionFunctor(EvaluateDelegate function, string name, string description, string group, string[] parameters, int? minParameters = null)
        {
            Function = function;
            _name = name;
            _description = description;
            _group = group;
            _parameters = parameters;
            // Without an explicit minimum, every declared parameter is required; declaring
            // {"a","b"} with minParameters 1 makes the second optional.
            this.minParameters = minParameters ?? parameters.Length;
        }


        public override object Evaluate(IExpression[] parameters, Context context)
        {

            // The declared parameter count and the minimum are both passed to the base validation,
            // which runs before the delegate sees any argument.
            ValidateParameterCount(parameters, _parameters.Length, minParameters);

            return Function(parameters, Variables, context);
        }
    }
    
    internal class FormatFunction : CoreExpressionFunction
    {
        public override object Evaluate(IExpression[] parameters, Context context)
        {
            // -1 leaves the argument count open while at least two arguments are required.
            ValidateParameterCount(parameters, -1, 2);
            // A null format argument becomes an empty format, so the result is "" whatever values
            // follow.
            var format = parameters.First()?.Evaluate(Variables)?.ToString() ?? string.Empty;
            var data = parameters.Skip(1);
            var values = data.Select(x => x.Evaluate(Variables)).ToArray();
            // Format("{0}-{1}", 3, "a") yields "3-a"; a placeholder index beyond the supplied
            // values makes string.Format throw.
            return string.Format(format, values);
        }

        public override string Group => "String";

        public override string Name => "Format";

        public override string Description => @"Formats a list of objects using the specified format string";

        public override string[] Parameters => new [] {"string format", "object[] parameters"};
    }
}
