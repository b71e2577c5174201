/*
 * Pairs a column name with a typed formula tree whose result type TResult is reported as Type, and
 * exposes the same formula untyped through the interface.
 */
namespace ObmeLor.Core;

public class ComplexColumn<T, TResult> : IComplexColumn
{
    public string Name { get; }

    public Type Type => typeof(TResult);

    public IComplexFormulaNode<T, TResult> Formula { get; }

    public ComplexColumn(string name, IComplexFormulaNode<T, TResult> formula)
    {
        Name = name;
        Formula = formula;
    }
    

    IComplexFormulaNode IComplexColumn.Formula => Formula;
}
