using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace ObmeLor.Core
{
    /// <summary>
    /// Base class for creating a CoreAggregate.
    /// </summary>
    /// <typeparam name="TType"></typeparam>
    /// <typeparam name="TProp"></typeparam>
    public abstract class CoreAggregate<TType, TProp> : ICoreAggregate<TType, TProp>
    {
        /// <summary>
        /// A lambda expression specifying the aggregated property of the aggregate
        /// </summary>
        public abstract Expression<Func<TType, TProp>> Aggregate { get; }
        /// <summary>
        /// A value specifying the aggregation operation
        /// </summary>
        public abstract AggregateCalculation Calculation { get; }

        /// <summary>
        /// Drops the lambda parameter from the expression text, e.g. "x =&gt; x.Line.Total" splits
        /// to ["x =&gt; x", "Line", "Total"] and becomes "Line.Total".
        /// </summary>
        public string GetAggregate()
        {
            return string.Join(".", Aggregate.ToString().Split('.').Skip(1));
        }
    }

    /// <summary>
    /// Base class for creating a CoreAggregate.
    /// </summary>
    /// <typeparam name="TMaster"></typeparam>
    /// <typeparam name="TDetail"></typeparam>
    /// <typeparam name="TProp"></typeparam>
    public abstract class CoreAggregate<TMaster, TDetail, TProp> : ICoreAggregate<TMaster, TDetail, TProp>
    {
        /// <summary>
        /// A lambda expression specifying the aggregated property of the aggregate
        /// </summary>
        public abstract Expression<Func<TDetail, TProp>> Aggregate { get; }
        /// <summary>
        /// A dictionary of property links from the joined type (<typeparamref name="TDetail"/>) to the property on the master type (<typeparamref name="TMaster"/>)
        /// </summary>
        public abstract Dictionary<Expression<Func<TDetail, object>>, Expression<Func<TMaster, object>>> Links { get; }
        /// <summary>
        /// A filter on the joined type (<typeparamref name="TDetail"/>)
        /// </summary>
        public virtual Filter<TDetail>? Filter => null;
        /// <summary>
        /// A value specifying the aggregation operation
        /// </summary>
        public abstract AggregateCalculation Calculation { get; }


        /// <summary>
        /// Converts the expression-keyed Links into property-name pairs, detail name to master
        /// name; if two keys yield the same name, the later one wins.
        /// </summary>
        public Dictionary<string, string> GetLinks()
        {
            var returning = new Dictionary<string, string>();
            foreach (var kvp in Links)
            {
                string left = AggregateUtils.ProcessExpression(kvp.Key);
                string right = AggregateUtils.ProcessExpression(kvp.Value);
                returning[left] = right;
            } 
            return returning;
        }
        
        public string GetAggregate()
        {
            return string.Join(".", Aggregate.ToString().Split('.').Skip(1));
        }
    }
}
