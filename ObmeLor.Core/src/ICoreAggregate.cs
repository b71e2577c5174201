/*
 * Declares two aggregate shapes: a calculation over a property of the same type, and a calculation
 * over a detail type that is linked to a master type by expression pairs and filtered.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ObmeLor.Core;

public interface ICoreAggregate<TType, TProp>
{
    Expression<Func<TType, TProp>> Aggregate { get; }
    AggregateCalculation Calculation { get; }
}

public interface ICoreAggregate<TMaster, TDetail, TProp>
{
    Expression<Func<TDetail, TProp>> Aggregate { get; }
    Filter<TDetail> Filter { get; }
    /// <summary>
    /// Keys are expressions on the detail row, and values are expressions on the master row.
    /// </summary>
    Dictionary<Expression<Func<TDetail, object>>, Expression<Func<TMaster, object>>> Links { get; }
    AggregateCalculation Calculation { get; }
    public Dictionary<string, string> GetLinks();
}
