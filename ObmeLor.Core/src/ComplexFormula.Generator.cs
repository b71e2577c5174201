/*
 * Offers typed builders for formula nodes over TType that produce TResult: property expressions,
 * operator formulas, constants, aggregates, counts and conditions. Aggregate and Count each come
 * as a pair of overloads. One takes the links to the related TAggregate rows and returns a
 * finished node. The other omits the links and returns a ComplexFormulaPartialAggregateNode. Inner
 * expressions are passed as functions that receive a generator for the inner type and return its
 * node.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ObmeLor.Core;

public interface IComplexFormulaGenerator<TType, TResult>
{
    IComplexFormulaNode<TType, TResult> Property(
        Expression<Func<TType, TResult>> expression);
    
    IComplexFormulaNode<TType, TResult> Formula(
        FormulaOperator op,
        params IComplexFormulaNode<TType, TResult>[] operands);
    
    IComplexFormulaNode<TType, TResult> Constant(TResult constant);
    
    /// <summary>
    /// Each link pairs an expression on the aggregated TAggregate row with an expression on the
    /// outer TType row, and filter defaults to null.
    /// </summary>
    IComplexFormulaNode<TType, TResult> Aggregate<TAggregate>(AggregateCalculation calculation, 
        Func<IComplexFormulaGenerator<TAggregate, TResult>, IComplexFormulaNode<TAggregate, TResult>> expression,
        KeyValuePair<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>>[] links, Filter<TAggregate> filter = null
    );

    ComplexFormulaPartialAggregateNode<TType, TAggregate, TResult, TResult> Aggregate<TAggregate>(
        AggregateCalculation calculation,
        Func<IComplexFormulaGenerator<TAggregate, TResult>, IComplexFormulaNode<TAggregate, TResult>> expression,
        Filter<TAggregate> filter = null);
    
    /// <summary>
    /// Count always yields an int node, whatever TExpression the inner expression produces.
    /// </summary>
    IComplexFormulaNode<TType, int> Count<TAggregate, TExpression>(
        Func<IComplexFormulaGenerator<TAggregate, TExpression>, IComplexFormulaNode<TAggregate, TExpression>>
            expression,
        KeyValuePair<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>>[] links, Filter<TAggregate> filter = null
    );

    ComplexFormulaPartialAggregateNode<TType, TAggregate, TExpression, int> Count<TAggregate, TExpression>(
        Func<IComplexFormulaGenerator<TAggregate, TExpression>, IComplexFormulaNode<TAggregate, TExpression>>
            expression,
        Filter<TAggregate> filter = null);

    /// <summary>
    /// left and right are built by a generator over TType that produces TCondition, the result
    /// keeps TResult, and coalesce is taken as a plain object.
    /// </summary>
    ComplexFormulaPartial0ConditionNode<TType, TCondition, TResult> If<TCondition>(
        Func<IComplexFormulaGenerator<TType, TCondition>, IComplexFormulaNode<TType, TCondition>> left,
        Condition condition,
        Func<IComplexFormulaGenerator<TType, TCondition>, IComplexFormulaNode<TType, TCondition>> right,
        object coalesce);
}
