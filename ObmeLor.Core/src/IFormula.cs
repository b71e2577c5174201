/*
 * Two formula shapes that share an operator and a type: one uses string values and modifiers, the
 * other uses typed expressions over TType.
 */
using System;
using System.Linq.Expressions;

namespace ObmeLor.Core;

public interface IFormula
{
    string Value { get; }
    string[] Modifiers { get; }
    FormulaOperator Operator { get; }
    FormulaType Type { get; }
}

public interface IFormula<TType, TProp>
{
    Expression<Func<TType, TProp>> Value { get; }
    Expression<Func<TType, TProp>>[] Modifiers { get; }
    FormulaOperator Operator { get; }
    FormulaType Type { get; }
}
