/*
 * Describes a formula node that aggregates an inner node over TAggregate rows, giving its
 * calculation, filter and link pairs as strings.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ObmeLor.Core;

public interface IComplexFormulaAggregateNode: IComplexFormulaNode
{
    Type TAggregate { get; }
    Type TResult { get; }

    IComplexFormulaNode GetExpression();
    AggregateCalculation GetCalculation();
    IFilter GetFilter();
    Dictionary<string, string> GetLinks();
}
