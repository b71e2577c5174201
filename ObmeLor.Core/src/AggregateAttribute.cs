/*
 * Reads the settings of an aggregate calculator through reflection; the calculator is created from
 * the type given to the attribute. Each property re-reads the calculator on every access by
 * finding its closed ICoreAggregate interface. For Calculation and Aggregate, the three-argument
 * form is preferred over the two-argument form. Links and Filter are read only from the
 * three-argument form, so a two-argument calculator yields an empty dictionary and a null filter.
 * Expressions become strings through AggregateUtils.ProcessExpression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;

#pragma warning disable all

namespace ObmeLor.Core
{
    /// <summary>
    /// A property attribute that allows the annotation of aggregations.
    /// </summary>
    [Obsolete]
    public class AggregateAttribute: Attribute
    {

        public AggregateAttribute(Type calculator)
        {
            // Activator.CreateInstance needs a public parameterless constructor on the calculator
            // type, and this single instance is what every reflective getter below reads from.
            Calculator = Activator.CreateInstance(calculator);
        }

        public object Calculator { get; }

        public Type Source
        {
            get { return GetSource(); }
        }

        public AggregateCalculation Calculation
        {
            get { return GetCalculation(); }
        }

        public string Aggregate
        {
            get
            {
                return GetAggregate();
            }
        }

        public Dictionary<string, string> Links
        {
            get
            {
                return GetLinks();
            }
        }

        public IFilter? Filter
        {
            get
            {
                return GetFilter();
            }
        }

        /// <summary>
        /// The three-argument form is checked first and reports argument index 1, the detail type:
        /// ICoreAggregate&lt;Order, OrderLine, decimal&gt; gives OrderLine. Only when that form is
        /// absent does a two-argument calculator report index 0. The method throws when neither
        /// form is implemented.
        /// </summary>
        private Type GetSource()
        {
            var types = Calculator.GetType().GetInterfaces();
            var intf = types.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICoreAggregate<,,>)); 
            if (intf != null)
            {
                return intf.GenericTypeArguments[1];
            }
            else
            {
                intf = types.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICoreAggregate<,>));
                if (intf != null)
                {
                    return intf.GenericTypeArguments[0];
                }
            }
            throw new Exception("Unable to Locate Type Information for Aggregate");
        }

        /// <summary>
        /// Reads the Aggregate property from whichever interface form was found. The whole
        /// expression is passed to ProcessExpression, not only its lambda body. A missing
        /// interface, a missing property or a value that is not an Expression yields an empty
        /// string.
        /// </summary>
        private string GetAggregate()
        {
            var types = Calculator.GetType().GetInterfaces();
            var intf = types.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICoreAggregate<,,>));
            if (intf == null)
                intf = types.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICoreAggregate<,>)); 
            if (intf != null)
            {
                var prop = intf.GetProperty("Aggregate");
                if (prop != null)
                {
                    var val = prop.GetValue(Calculator);
                    if (val is Expression exp)
                    {
                        return AggregateUtils.ProcessExpression(exp);
                    }
                }
            }
            return "";
        }

        private Dictionary<string, string> GetLinks()
        {
            var types = Calculator.GetType().GetInterfaces();
            var intf = types.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICoreAggregate<,,>));
            if (intf != null)
            {
                // GetLinks is looked up as a method on the interface and invoked with no
                // arguments, and its result is cast to a string dictionary.
                var prop = intf.GetMethod("GetLinks");
                if (prop != null) return prop.Invoke(Calculator, new object[] { }) as Dictionary<string, string>;
            }
            // A calculator with only the two-argument form gets a new empty dictionary on each
            // read.
            return new Dictionary<string, string>();
        }

        private AggregateCalculation GetCalculation()
        {
            var types = Calculator.GetType().GetInterfaces();
            var intf = types.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICoreAggregate<,,>));
            if (intf == null)
                intf = types.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICoreAggregate<,>));
            if (intf != null)
            {
                var prop = intf.GetProperty("Calculation");
                if (prop != null)
                {
                    return (AggregateCalculation)prop.GetValue(Calculator);
                }
            }
            // AggregateCalculation.None is the result when no interface or Calculation property is
            // found.
            return AggregateCalculation.None;
        }

        /// <summary>
        /// A value that is not an IFilter, or a calculator without the three-argument form, yields
        /// null.
        /// </summary>
        private IFilter? GetFilter()
        {
            var types = Calculator.GetType().GetInterfaces();
            var intf = types.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICoreAggregate<,,>));
            if (intf != null)
            {
                var prop = intf.GetProperty("Filter");
                if (prop != null)
                {
                    return prop.GetValue(Calculator) as IFilter;
                }
            }
            return null;
        }
    }
}
