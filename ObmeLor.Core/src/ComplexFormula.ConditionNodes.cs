/*
 * Describes a formula node that holds a comparison of Left with Right under Condition, its True
 * and False branch nodes, and a Coalesce object.
 */
using System;
using System.Linq.Expressions;

namespace ObmeLor.Core;

public interface IComplexFormulaConditionNode: IComplexFormulaNode
{

    Type TCondition { get; }
    IComplexFormulaNode Left { get; }
    IComplexFormulaNode Right { get; }
    IComplexFormulaNode True { get; }
    IComplexFormulaNode False { get; }
    Condition Condition { get; }
    Object Coalesce { get; }
}
