/*
 * An untyped entry point that exposes a single formula node through GetFormula.
 */
using System.Linq.Expressions;

namespace ObmeLor.Core;

public interface IComplexFormulaGenerator
{
    IComplexFormulaNode GetFormula();
}
