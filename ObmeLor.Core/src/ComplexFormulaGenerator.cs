/*
 * Base for formula definitions: a subclass implements GetFormula and builds its node tree with the
 * helper methods here. Each helper casts a private InternalComplexFormulaGenerator to the typed
 * generator interface and forwards the call unchanged. Node construction therefore lives in that
 * internal generator, and this class adds only the abstract entry point and the non-generic
 * GetFormula bridge.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ObmeLor.Core
{
    public abstract class ComplexFormulaGenerator<TType, TResult> : ComplexFormulaGenerator, IComplexFormulaGenerator<TType, TResult>, IComplexFormulaGenerator
    {
        protected ComplexFormulaGenerator()
        {
        }
        /// <summary>
        /// One internal generator per instance, created with the object and never replaced; every
        /// helper forwards to it.
        /// </summary>
        private readonly InternalComplexFormulaGenerator<TType, TResult> InternalGenerator = new();

        public abstract IComplexFormulaNode<TType, TResult> GetFormula();

        IComplexFormulaNode IComplexFormulaGenerator.GetFormula()
        {
            // Returns the typed node through the non-generic interface, so callers holding only
            // IComplexFormulaGenerator reach the subclass formula.
            return GetFormula();
        }

        public IComplexFormulaNode<TType, TResult> Formula(FormulaOperator op, params IComplexFormulaNode<TType, TResult>[] operands)
        {
            return ((IComplexFormulaGenerator<TType, TResult>)InternalGenerator).Formula(op, operands);
        }

        public IComplexFormulaNode<TType, TResult> Property(Expression<Func<TType, TResult>> epxression)
        {
            return ((IComplexFormulaGenerator<TType, TResult>)InternalGenerator).Property(epxression);
        }

        public IComplexFormulaNode<TType, TResult> Constant(TResult constant)
        {
            return ((IComplexFormulaGenerator<TType, TResult>)InternalGenerator).Constant(constant);
        }

        /// <summary>
        /// This overload takes the links to the master type up front and returns a complete node.
        /// The overload without links returns a ComplexFormulaPartialAggregateNode instead.
        /// </summary>
        public IComplexFormulaNode<TType, TResult> Aggregate<TAggregate>(
            AggregateCalculation calculation,
            Func<IComplexFormulaGenerator<TAggregate, TResult>, IComplexFormulaNode<TAggregate, TResult>> expression,
            KeyValuePair<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>>[] links,
            Filter<TAggregate>? filter = null)
        {
            return ((IComplexFormulaGenerator<TType, TResult>)InternalGenerator).Aggregate(calculation, expression, links, filter);
        }

        public ComplexFormulaPartialAggregateNode<TType, TAggregate, TResult, TResult> Aggregate<TAggregate>(
            AggregateCalculation calculation,
            Func<IComplexFormulaGenerator<TAggregate, TResult>, IComplexFormulaNode<TAggregate, TResult>> expression,
            Filter<TAggregate>? filter = null)
        {
            return ((IComplexFormulaGenerator<TType, TResult>)InternalGenerator).Aggregate(calculation, expression, filter);
        }

        /// <summary>
        /// Both sides are built by callbacks that receive a generator typed on TCondition, so they
        /// can compare a type other than TResult. The coalesce value defaults to null.
        /// </summary>
        public ComplexFormulaPartial0ConditionNode<TType, TCondition, TResult> If<TCondition>(
            Func<IComplexFormulaGenerator<TType, TCondition>, IComplexFormulaNode<TType, TCondition>> left,
            Condition condition,
            Func<IComplexFormulaGenerator<TType, TCondition>, IComplexFormulaNode<TType, TCondition>> right,
            object? coalesce = null)
        {
            return ((IComplexFormulaGenerator<TType, TResult>)InternalGenerator).If(left, condition, right, coalesce);
        }

        /// <summary>
        /// Count always yields an int node whatever TResult is, and its inner expression is typed
        /// on TExpression. As with Aggregate, the overload without links returns a partial node.
        /// </summary>
        public IComplexFormulaNode<TType, int> Count<TAggregate, TExpression>(
            Func<IComplexFormulaGenerator<TAggregate, TExpression>, IComplexFormulaNode<TAggregate, TExpression>>
                expression, KeyValuePair<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>>[] links,
            Filter<TAggregate>? filter = null)
        {
            return ((IComplexFormulaGenerator<TType, TResult>)InternalGenerator).Count(expression, links, filter);
        }

        public ComplexFormulaPartialAggregateNode<TType, TAggregate, TExpression, int> Count<TAggregate, TExpression>(
            Func<IComplexFormulaGenerator<TAggregate, TExpression>, IComplexFormulaNode<TAggregate, TExpression>>
                expression,
            Filter<TAggregate>? filter = null)
        {
            return ((IComplexFormulaGenerator<TType, TResult>)InternalGenerator).Count(expression, filter);
        }
    }
}
