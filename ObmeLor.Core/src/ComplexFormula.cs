/*
 * Builds a typed tree that describes computed values. Its node kinds are a field path, a constant,
 * an operator applied to operands, an aggregate over a related type joined by link pairs, and a
 * conditional. Every complete node also implements non-generic interfaces, so consumers can walk
 * the tree without knowing the type arguments. Aggregates and conditionals are built in stages:
 * the partial classes are not tree nodes, and they become usable only after WithLink/WithLinks, or
 * after Then followed by Else. InternalComplexFormulaGenerator lets callers build sub-trees
 * through lambdas that receive a generator for the matching type pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using static ObmeLor.Core.CoreUtils;

namespace ObmeLor.Core;

public static class ComplexFormula
{

    /// <summary>
    /// Closes the generic field node over types known only at runtime and uses reflection to call
    /// its string constructor.
    /// </summary>
    public static IComplexFormulaFieldNode? Field(Type T, Type TResult, string field)
    {
        return Activator.CreateInstance(typeof(ComplexFormulaFieldNode<,>).MakeGenericType(T, TResult), field) as IComplexFormulaFieldNode;
    }

}

/// <summary>
/// Default interface members supply the runtime TType and column creation, so each node class gets
/// them just by declaring this interface. ToColumn wraps the node in a ComplexColumn under the
/// given name.
/// </summary>
public interface IComplexFormulaNode<TType, TResult> : IComplexFormulaNode
{
    Type IComplexFormulaNode.TType => typeof(TType);
    IComplexColumn IComplexFormulaNode.ToColumn(string columnName) => new ComplexColumn<TType, TResult>(columnName, this);
}

public class ComplexFormulaFieldNode<TType, TResult> : IComplexFormulaNode<TType, TResult>, IComplexFormulaFieldNode
{

    public string Field { get; set; }

    /// <summary>
    /// Reduces the lambda to a dotted property path held as text, so the node keeps no expression
    /// tree.
    /// </summary>
    public ComplexFormulaFieldNode(Expression<Func<TType, TResult>> expression)
    {
        Field = expression.GetFullPropertyName(".");
    }
    public ComplexFormulaFieldNode(string field)
    {
        Field = field;
    }

    string IComplexFormulaFieldNode.GetField()
    {
        return Field;
    }

}

public class ComplexFormulaConstantNode<TType, TResult> : IComplexFormulaNode<TType, TResult>, IComplexFormulaConstantNode
{
    public TResult Constant { get; set; }

    public ComplexFormulaConstantNode(TResult constant)
    {
        Constant = constant;
    }

    /// <summary>
    /// Boxes the typed constant so tree walkers can read it without knowing TResult.
    /// </summary>
    object? IComplexFormulaConstantNode.GetConstant() => Constant;
}

/// <summary>
/// Describes Calculation applied to Expression over TAggregate rows. Filter selects the rows and
/// Links matches them to the outer TType row. TExpression is the per-row value type and TResult the
/// aggregate's own type; for example, Count gives int whatever TExpression is.
/// </summary>
public class ComplexFormulaAggregateNode<TType, TAggregate, TExpression, TResult> : IComplexFormulaNode<TType, TResult>,
    IComplexFormulaAggregateNode
{
    public IComplexFormulaNode<TAggregate, TExpression> Expression { get; set; }
    public AggregateCalculation Calculation { get; set; }
    public Filter<TAggregate> Filter { get; set; }
    /// <summary>
    /// Keys are paths on the aggregated type and values are paths on the outer type. Keys are
    /// expression instances compared by reference, so two separately written identical lambdas are
    /// distinct keys.
    /// </summary>
    public Dictionary<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>> Links { get; }

    Type IComplexFormulaAggregateNode.TAggregate => typeof(TAggregate);
    Type IComplexFormulaAggregateNode.TResult => typeof(TResult);

    public ComplexFormulaAggregateNode(IComplexFormulaNode<TAggregate, TExpression> expression,
        AggregateCalculation calculation, Filter<TAggregate> filter,
        Dictionary<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>> links)
    {
        Expression = expression;
        Calculation = calculation;
        Filter = filter;
        Links = links;
    }

    /// <summary>
    /// Mutates and returns this node, so fluent calls all change the same instance.
    /// </summary>
    public ComplexFormulaAggregateNode<TType, TAggregate, TExpression, TResult> WithFilter(Filter<TAggregate> filter)
    {
        Filter = filter;
        return this;
    }

    public ComplexFormulaAggregateNode<TType, TAggregate, TExpression, TResult> WithLink(
        Expression<Func<TAggregate, object>> aggLink, Expression<Func<TType, object>> masterLink)
    {
        // Dictionary.Add throws ArgumentException if the same expression instance is already a
        // key.
        Links.Add(aggLink, masterLink);
        return this;
    }

    public ComplexFormulaAggregateNode<TType, TAggregate, TExpression, TResult> WithLinks(
        IEnumerable<KeyValuePair<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>>> links)
    {
        Links.AddRange(links);
        return this;
    }

    IComplexFormulaNode IComplexFormulaAggregateNode.GetExpression() => Expression;
    AggregateCalculation IComplexFormulaAggregateNode.GetCalculation() => Calculation;
    IFilter? IComplexFormulaAggregateNode.GetFilter() => Filter;
    /// <summary>
    /// Converts each link pair into path text. Two different lambdas naming the same
    /// aggregated-side path make ToDictionary throw on the duplicate key.
    /// </summary>
    Dictionary<string, string> IComplexFormulaAggregateNode.GetLinks() => Links.ToDictionary(x => x.Key.GetFullPropertyName(".")!, x => x.Value.GetFullPropertyName(".")!);

}

/// <summary>
/// Aggregate still waiting for its links; it cannot be placed in a tree. WithFilter mutates this
/// object. The link methods return a new complete node and leave this one unchanged.
/// </summary>
public class ComplexFormulaPartialAggregateNode<TType, TAggregate, TExpression, TResult>
{
    public IComplexFormulaNode<TAggregate, TExpression> Expression { get; set; }
    public AggregateCalculation Calculation { get; set; }
    public Filter<TAggregate> Filter { get; set; }

    public ComplexFormulaPartialAggregateNode(IComplexFormulaNode<TAggregate, TExpression> expression,
        AggregateCalculation calculation, Filter<TAggregate> filter)
    {
        Expression = expression;
        Calculation = calculation;
        Filter = filter;
    }

    public ComplexFormulaPartialAggregateNode<TType, TAggregate, TExpression, TResult> WithFilter(Filter<TAggregate> filter)
    {
        Filter = filter;
        return this;
    }

    public ComplexFormulaAggregateNode<TType, TAggregate, TExpression, TResult> WithLink(
        Expression<Func<TAggregate, object>> aggLink, Expression<Func<TType, object>> masterLink)
    {
        // A fresh one-entry dictionary, so nodes made from the same partial do not share links.
        return new ComplexFormulaAggregateNode<TType, TAggregate, TExpression, TResult>(Expression, Calculation, Filter,
            new Dictionary<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>>
            {
                {aggLink, masterLink}
            });
    }

    public ComplexFormulaAggregateNode<TType, TAggregate, TExpression, TResult> WithLinks(
        IEnumerable<KeyValuePair<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>>> links)
    {
        return new ComplexFormulaAggregateNode<TType, TAggregate, TExpression, TResult>(Expression, Calculation, Filter,
            new Dictionary<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>>().AddRange(links));
    }

    /// <summary>
    /// Unlike the other overloads, this passes the caller's dictionary through, so later WithLink
    /// calls on the result also add to that caller-owned dictionary.
    /// </summary>
    public ComplexFormulaAggregateNode<TType, TAggregate, TExpression, TResult> WithLinks(
        Dictionary<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>> links)
    {
        return new ComplexFormulaAggregateNode<TType, TAggregate, TExpression, TResult>(Expression, Calculation, Filter,
            links);
    }

    public ComplexFormulaAggregateNode<TType, TAggregate, TExpression, TResult> WithLinks(
        params KeyValuePair<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>>[] links)
    {
        // Starts from an empty dictionary and then adds the params pairs, so an empty call yields
        // a node with no links.
        var result = new ComplexFormulaAggregateNode<TType, TAggregate, TExpression, TResult>(Expression, Calculation,
            Filter, new Dictionary<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>>());
        result.Links.AddRange(links);
        return result;
    }
}

/// <summary>
/// Applies Operator across Operands, which all share the node's TType and TResult.
/// </summary>
public class
    ComplexFormulaFormulaNode<TType, TResult> : IComplexFormulaNode<TType, TResult>, IComplexFormulaFormulaNode
{
    /// <summary>
    /// Stores the array as passed; with the params factory, this is the array the compiler built
    /// for that call.
    /// </summary>
    public IComplexFormulaNode<TType, TResult>[] Operands { get; set; }
    public FormulaOperator Operator { get; set; }

    Type IComplexFormulaFormulaNode.TResult => typeof(TResult);

    public ComplexFormulaFormulaNode(IComplexFormulaNode<TType, TResult>[] operands, FormulaOperator op)
    {
        Operands = operands;
        Operator = op;
    }

    IEnumerable<IComplexFormulaNode> IComplexFormulaFormulaNode.GetOperands() => Operands;

    FormulaOperator IComplexFormulaFormulaNode.GetOperator() => Operator;
}

/// <summary>
/// First stage of an If: it holds the comparison of Left and Right. Then moves to the second stage,
/// and Else on that stage yields the complete node. Coalesce is carried unchanged through each
/// stage.
/// </summary>
public class ComplexFormulaPartial0ConditionNode<TType, TCondition, TValue>
{
    public IComplexFormulaNode<TType, TCondition> Left { get; set; }
    public IComplexFormulaNode<TType, TCondition> Right { get; set; }
    public Condition Condition { get; set; }
    public object? Coalesce { get; set; }

    public ComplexFormulaPartial0ConditionNode(IComplexFormulaNode<TType, TCondition> left,
        IComplexFormulaNode<TType, TCondition> right, Condition condition, object? coalesce)
    {
        Left = left;
        Right = right;
        Condition = condition;
        Coalesce = coalesce;
    }

    public ComplexFormulaPartial1ConditionNode<TType, TCondition, TValue> Then(
        IComplexFormulaNode<TType, TValue> then)
    {
        return new ComplexFormulaPartial1ConditionNode<TType, TCondition, TValue>(Left, Right, Condition, then,
            Coalesce);
    }
}

public class ComplexFormulaPartial1ConditionNode<TType, TCondition, TValue>
{
    public IComplexFormulaNode<TType, TCondition> Left { get; set; }
    public IComplexFormulaNode<TType, TCondition> Right { get; set; }
    public IComplexFormulaNode<TType, TValue> True { get; set; }
    public Condition Condition { get; set; }
    public object? Coalesce { get; set; }

    public ComplexFormulaPartial1ConditionNode(IComplexFormulaNode<TType, TCondition> left,
        IComplexFormulaNode<TType, TCondition> right, Condition condition, IComplexFormulaNode<TType, TValue> trueValue,
        object? coalesce)
    {
        Left = left;
        Right = right;
        Condition = condition;
        True = trueValue;
        Coalesce = coalesce;
    }

    public ComplexFormulaConditionNode<TType, TCondition, TValue> Else(IComplexFormulaNode<TType, TValue> elseValue)
    {
        return new ComplexFormulaConditionNode<TType, TCondition, TValue>(Left, Right, True, elseValue, Condition,
            Coalesce);
    }
}

/// <summary>
/// Complete conditional: Left and Right are compared with Condition to pick True or False. The
/// compared type TCondition can differ from the result type TValue.
/// </summary>
public class ComplexFormulaConditionNode<TType, TCondition, TValue> : IComplexFormulaNode<TType, TValue>,
    IComplexFormulaConditionNode
{
    Type IComplexFormulaConditionNode.TCondition => typeof(TCondition);
    public IComplexFormulaNode<TType, TCondition> Left { get; set; }
    public IComplexFormulaNode<TType, TCondition> Right { get; set; }
    public IComplexFormulaNode<TType, TValue> True { get; set; }
    public IComplexFormulaNode<TType, TValue> False { get; set; }
    public Condition Condition { get; set; }

    /// <summary>
    /// Read-only here, although the two partial stages expose it as settable.
    /// </summary>
    public object? Coalesce { get; }

    public ComplexFormulaConditionNode(IComplexFormulaNode<TType, TCondition> left,
        IComplexFormulaNode<TType, TCondition> right, IComplexFormulaNode<TType, TValue> trueValue,
        IComplexFormulaNode<TType, TValue> falseValue, Condition condition, object? coalesce)
    {
        Left = left;
        Right = right;
        True = trueValue;
        False = falseValue;
        Condition = condition;
        Coalesce = coalesce;
    }

    IComplexFormulaNode IComplexFormulaConditionNode.Left => Left;
    IComplexFormulaNode IComplexFormulaConditionNode.Right => Right;
    IComplexFormulaNode IComplexFormulaConditionNode.True => True;
    IComplexFormulaNode IComplexFormulaConditionNode.False => False;
}

/// <summary>
/// Static factories for every node kind. The class is abstract, so it is only used through these
/// members.
/// </summary>
public abstract class ComplexFormulaGenerator
{
    public static IComplexFormulaNode<TType, TResult> Property<TType, TResult>(Expression<Func<TType, TResult>> expression)
    {
        return new ComplexFormulaFieldNode<TType, TResult>(expression);
    }

    public static IComplexFormulaNode<TType, TResult> Formula<TType, TResult>(FormulaOperator op,
        params IComplexFormulaNode<TType, TResult>[] operands)
    {
        return new ComplexFormulaFormulaNode<TType, TResult>(operands, op);
    }

    /// <summary>
    /// Here TExpression and TResult are the same type, so the aggregate yields the type of the
    /// aggregated expression. The links array is copied into a new dictionary, and reusing one key
    /// instance throws.
    /// </summary>
    public static IComplexFormulaNode<TType, TResult> Aggregate<TType, TAggregate, TResult>(
        AggregateCalculation calculation, IComplexFormulaNode<TAggregate, TResult> expression,
        KeyValuePair<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>>[] links,
        Filter<TAggregate>? filter = null)
    {
        // The filter can be null even though the node's Filter property is declared non-nullable.
        return new ComplexFormulaAggregateNode<TType, TAggregate, TResult, TResult>(expression, calculation, filter,
            links.ToDictionary(x => x.Key, x => x.Value));
    }

    public static ComplexFormulaPartialAggregateNode<TType, TAggregate, TResult, TResult> Aggregate<TType, TAggregate,
        TResult>(
        AggregateCalculation calculation, IComplexFormulaNode<TAggregate, TResult> expression,
        Filter<TAggregate>? filter = null)
    {
        return new ComplexFormulaPartialAggregateNode<TType, TAggregate, TResult, TResult>(expression, calculation,
            filter);
    }
    
    /// <summary>
    /// Fixes the result type to int while leaving the counted expression's type free.
    /// </summary>
    public static IComplexFormulaNode<TType, int> Count<TType, TAggregate, TExpression>(IComplexFormulaNode<TAggregate, TExpression> expression, KeyValuePair<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>>[] links, Filter<TAggregate>? filter = null)
    {
        return new ComplexFormulaAggregateNode<TType, TAggregate, TExpression, int>(expression, AggregateCalculation.Count, filter, links.ToDictionary(x => x.Key, x => x.Value));
    }
    public static ComplexFormulaPartialAggregateNode<TType, TAggregate, TExpression, int> Count<TType, TAggregate, TExpression>(IComplexFormulaNode<TAggregate, TExpression> expression, Filter<TAggregate>? filter = null)
    {
        return new ComplexFormulaPartialAggregateNode<TType, TAggregate, TExpression, int>(expression, AggregateCalculation.Count, filter);
    }

    public static IComplexFormulaNode<TType, TResult> Constant<TType, TResult>(TResult constant)
    {
        return new ComplexFormulaConstantNode<TType, TResult>(constant);
    }

    /// <summary>
    /// Arguments read in the natural order left, condition, right, while the partial node's
    /// constructor takes left, right, condition.
    /// </summary>
    public static ComplexFormulaPartial0ConditionNode<TType, TCondition, TValue> If<TType, TCondition, TValue>(
        IComplexFormulaNode<TType, TCondition> left, Condition condition, IComplexFormulaNode<TType, TCondition> right,
        object? coalesce = null)
    {
        return new ComplexFormulaPartial0ConditionNode<TType, TCondition, TValue>(left, right, condition, coalesce);
    }
}


/// <summary>
/// Instance wrapper over the static factories, bound to one TType/TResult pair. Each nested lambda
/// is invoked immediately with a new generator for the inner pair. For example,
/// Aggregate&lt;Line&gt;(calc, g =&gt; g.Property(l =&gt; l.Amount), links) builds the Line
/// sub-tree at the moment of the call.
/// </summary>
internal class InternalComplexFormulaGenerator<TType, TResult> : IComplexFormulaGenerator<TType, TResult>
{

    public IComplexFormulaNode<TType, TResult> Property(Expression<Func<TType, TResult>> expression) 
        => ComplexFormulaGenerator.Property(expression);

    public IComplexFormulaNode<TType, TResult> Formula(FormulaOperator op, params IComplexFormulaNode<TType, TResult>[] operands)
        => ComplexFormulaGenerator.Formula(op, operands);

    public IComplexFormulaNode<TType, TResult> Constant(TResult constant) 
        => ComplexFormulaGenerator.Constant<TType, TResult>(constant);

    public IComplexFormulaNode<TType, TResult> Aggregate<TAggregate>(AggregateCalculation calculation, Func<IComplexFormulaGenerator<TAggregate, TResult>, IComplexFormulaNode<TAggregate, TResult>> expression, KeyValuePair<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>>[] links, Filter<TAggregate>? filter = null)
        => ComplexFormulaGenerator.Aggregate<TType, TAggregate, TResult>(
            calculation, 
            expression.Invoke(new InternalComplexFormulaGenerator<TAggregate, TResult>()), 
            links,
            filter
        );

    public ComplexFormulaPartialAggregateNode<TType, TAggregate, TResult, TResult> Aggregate<TAggregate>(AggregateCalculation calculation, Func<IComplexFormulaGenerator<TAggregate, TResult>, IComplexFormulaNode<TAggregate, TResult>> expression, Filter<TAggregate>? filter = null) 
        => ComplexFormulaGenerator.Aggregate<TType, TAggregate, TResult>(
            calculation, 
            expression.Invoke(new InternalComplexFormulaGenerator<TAggregate, TResult>()),
            filter
        );

    /// <summary>
    /// Both sides are built with a TCondition generator, while the branch result type stays this
    /// generator's TResult.
    /// </summary>
    public ComplexFormulaPartial0ConditionNode<TType, TCondition, TResult> If<TCondition>(Func<IComplexFormulaGenerator<TType, TCondition>, IComplexFormulaNode<TType, TCondition>> left, Condition condition, Func<IComplexFormulaGenerator<TType, TCondition>, IComplexFormulaNode<TType, TCondition>> right, object? coalesce) 
        => ComplexFormulaGenerator.If<TType, TCondition, TResult>(left.Invoke(new InternalComplexFormulaGenerator<TType, TCondition>()), condition, right.Invoke(new InternalComplexFormulaGenerator<TType, TCondition>()), coalesce);

    /// <summary>
    /// The counted expression gets a generator for its own TExpression, independent of this
    /// generator's TResult.
    /// </summary>
    public IComplexFormulaNode<TType, int> Count<TAggregate, TExpression>(Func<IComplexFormulaGenerator<TAggregate, TExpression>, IComplexFormulaNode<TAggregate, TExpression>> expression, KeyValuePair<Expression<Func<TAggregate, object>>, Expression<Func<TType, object>>>[] links, Filter<TAggregate>? filter = null)
        => ComplexFormulaGenerator.Count<TType, TAggregate, TExpression>(
            expression.Invoke(new InternalComplexFormulaGenerator<TAggregate, TExpression>()), 
            links, 
            filter
        );

    public ComplexFormulaPartialAggregateNode<TType, TAggregate, TExpression, int> Count<TAggregate, TExpression>(Func<IComplexFormulaGenerator<TAggregate, TExpression>, IComplexFormulaNode<TAggregate, TExpression>> expression, Filter<TAggregate>? filter = null)
        => ComplexFormulaGenerator.Count<TType, TAggregate, TExpression>(expression.Invoke(new InternalComplexFormulaGenerator<TAggregate, TExpression>()), filter);
}
