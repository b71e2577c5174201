/*
 * Describes a formula node that refers to a field by its string name.
 */
using System.Linq.Expressions;

namespace ObmeLor.Core;

public interface IComplexFormulaFieldNode: IComplexFormulaNode
{
    string GetField();
}
