/*
 * Describes a formula node that applies one FormulaOperator to a sequence of operand nodes and
 * declares a result Type.
 */
using System;
using System.Collections.Generic;

namespace ObmeLor.Core;

public interface IComplexFormulaFormulaNode : IComplexFormulaNode
{
    Type TResult { get; }
    IEnumerable<IComplexFormulaNode> GetOperands();
    FormulaOperator GetOperator();
}
