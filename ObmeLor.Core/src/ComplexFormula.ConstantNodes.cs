/*
 * Describes a formula node holding a fixed value, returned untyped by GetConstant.
 */
using System.Linq.Expressions;

namespace ObmeLor.Core;

public interface IComplexFormulaConstantNode: IComplexFormulaNode
{
    object GetConstant();
}
