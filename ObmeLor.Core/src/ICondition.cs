using System;
using System.Linq.Expressions;


namespace ObmeLor.Core;

/// <summary>
/// Compares a left and a right expression using a condition (e.g. equal to, greater than, less than),
/// and yields either the True or the False expression depending on the outcome.
/// </summary>
public interface ICondition<TType, TProp, TValue>
{
    /// <summary>
    /// Left and Right share the type TProp, so they can be compared.
    /// </summary>
    Expression<Func<TType, TProp>> Left { get; }
    Condition Condition { get; }
    Expression<Func<TType, TProp>> Right { get; }
    Expression<Func<TType, TValue>> True { get; }
    Expression<Func<TType, TValue>> False { get; }
    /// <summary>
    /// Says how the result is used; that use is not set by these expressions.
    /// </summary>
    ConditionType Type { get; }
}
