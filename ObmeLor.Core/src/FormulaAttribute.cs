/*
 * Two attributes that create a calculator object from a type and read its settings through
 * reflection every time a property is read. FormulaAttribute looks for the closed IFormula<,>
 * interface on the calculator, and ConditionAttribute looks for ICondition<,,>. Each getter
 * fetches one named property from that interface and converts lambda bodies to strings with
 * AggregateUtils.ProcessExpression. When the interface, property or value type does not match, it
 * falls back to an empty string, an empty array or a default enum value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace ObmeLor.Core
{
    /// <summary>
    /// Defines a virtual field based on a reference to fields in the entity declaring the formula.
    /// </summary>
    [Obsolete]
    public class FormulaAttribute : Attribute, IFormula
    {
        public FormulaAttribute(Type calculator)
        {
            // Activator.CreateInstance needs a public parameterless constructor, and this one
            // instance backs every getter below.
            Calculator = Activator.CreateInstance(calculator);
        }

        public object Calculator { get; }

        public string Value
        {
            get
            {
                // nameof on IFormula<object, object?> only supplies the member name. GetProperty
                // then looks that name up on the calculator's actual closed interface, where it is
                // the same.
                return GetExpressionName(nameof(IFormula<object, object?>.Value));
            }
        }

        public string[] Modifiers
        {
            get
            {
                return GetExpressionNames(nameof(IFormula<object, object?>.Modifiers));
            }
        }

        public FormulaOperator Operator
        {
            get
            {
                return GetFormulaOperator();
            }
        }

        public FormulaType Type
        {
            get
            {
                return GetFormulaType();
            }
        }

        private FormulaOperator GetFormulaOperator()
        {
            var types = Calculator.GetType().GetInterfaces();
            // Only the first matching IFormula<,> interface that GetInterfaces returns is used.
            var intf = types.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IFormula<,>));
            if (intf != null)
            {
                var prop = intf.GetProperty(nameof(IFormula<object, object?>.Operator));
                if (prop != null)
                {
                    return (FormulaOperator)prop.GetValue(Calculator);
                }
            }
            // Yields FormulaOperator.None when the calculator has no IFormula<,> interface or no
            // Operator property.
            return FormulaOperator.None;
        }

        private FormulaType GetFormulaType()
        {
            var types = Calculator.GetType().GetInterfaces();
            var intf = types.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IFormula<,>));
            if (intf != null)
            {
                var prop = intf.GetProperty(nameof(IFormula<object, object?>.Type));
                if (prop != null)
                {
                    return (FormulaType)prop.GetValue(Calculator);
                }
            }
            // Defaults to FormulaType.Virtual, while the operator defaults to None.
            return FormulaType.Virtual;
        }

        /// <summary>
        /// Only the lambda body goes to ProcessExpression, so for x =&gt; x.Price the expression
        /// x.Price is converted. Any value that is not a LambdaExpression gives an empty string.
        /// </summary>
        private string GetExpressionName(string property)
        {
            var types = Calculator.GetType().GetInterfaces();
            var intf = types.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IFormula<,>));
            if (intf != null)
            {
                var prop = intf.GetProperty(property);
                if (prop != null)
                {
                    var val = prop.GetValue(Calculator);
                    if (val is LambdaExpression exp)
                    {
                        return AggregateUtils.ProcessExpression(exp.Body);
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Each lambda body is converted in order, so two modifier lambdas give a two-element
        /// array. Any value other than a lambda array gives an empty array.
        /// </summary>
        private string[] GetExpressionNames(string property)
        {
            var types = Calculator.GetType().GetInterfaces();
            var intf = types.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IFormula<,>));
            if (intf != null)
            {
                var prop = intf.GetProperty(property);
                if (prop != null)
                {
                    var val = prop.GetValue(Calculator);
                    // An array of Expression<Func<...>> matches LambdaExpression[] through array
                    // covariance, since each typed expression derives from LambdaExpression.
                    if (val is LambdaExpression[] exps)
                    {
                        List<string> expnames = new List<string>();
                        foreach (var exp in exps)
                        {
                            expnames.Add(AggregateUtils.ProcessExpression(exp.Body));
                        }
                        return expnames.ToArray();
                    }
                }
            }
            return new string[0];
        }
    }

    /// <summary>
    /// Attribute that can be added to an entity property to make a formula out of multiple fields.
    /// </summary>
    [Obsolete]
    public class ConditionAttribute: Attribute
    {
        public ConditionAttribute(Type calculator)
        {
            // Same creation rule as FormulaAttribute: a public parameterless constructor is
            // required, and this instance backs all getters.
            Calculator = Activator.CreateInstance(calculator);
        }
        public object Calculator { get; }

        public string Left
        {
            get
            {
                // Left, Right, True and False all read through GetExpressionName, each giving a
                // processed lambda body or an empty string.
                return GetExpressionName(nameof(ICondition<object, object?, object?>.Left));
            }
        }

        public Condition Condition
        {
            get
            {
                return GetCondition();
            }
        }

        public string Right
        {
            get
            {
                return GetExpressionName(nameof(ICondition<object, object?, object?>.Right));
            }
        }

        public string True
        {
            get
            {
                return GetExpressionName(nameof(ICondition<object, object?, object?>.True));
            }
        }

        public string False
        {
            get
            {
                return GetExpressionName(nameof(ICondition<object, object?, object?>.False));
            }
        }

        public ConditionType Type
        {
            get
            {
                return GetConditionType();
            }
        }

        private Condition GetCondition()
        {
            var types = Calculator.GetType().GetInterfaces();
            var intf = types.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICondition<,,>));
            if (intf != null)
            {
                var prop = intf.GetProperty(nameof(ICondition<object, object?, object?>.Condition));
                if (prop != null)
                {
                    return (Condition)prop.GetValue(Calculator);
                }
            }
            // Yields Condition.None when no ICondition<,,> interface or Condition property is
            // found.
            return Condition.None;
        }

        private ConditionType GetConditionType()
        {
            var types = Calculator.GetType().GetInterfaces();
            var intf = types.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICondition<,,>));
            if (intf != null)
            {
                var prop = intf.GetProperty(nameof(ICondition<object, object?, object?>.Type));
                if (prop != null)
                {
                    return (ConditionType)prop.GetValue(Calculator);
                }
            }
            // Defaults to ConditionType.Virtual when the interface or the Type property is
            // missing.
            return ConditionType.Virtual;
        }

        private string GetExpressionName(string property)
        {
            var types = Calculator.GetType().GetInterfaces();
            var intf = types.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICondition<,,>));
            if (intf != null)
            {
                var prop = intf.GetProperty(property);
                // The null-conditional access folds a missing property and a non-lambda value into
                // the same empty-string fallback.
                if (prop?.GetValue(Calculator) is LambdaExpression exp) return AggregateUtils.ProcessExpression(exp.Body);
            }
            return "";
        }

    }
}
