/*
 * A base column that carries the formula node defining it.
 */
namespace ObmeLor.Core;

public interface IComplexColumn: IBaseColumn
{
    IComplexFormulaNode Formula { get; }
}
