/*
 * Derives a virtual Product value as TotalStock minus FreeStock, so a product with 50 in total
 * stock and 35 free gives 15.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ReservedStockFormula : IFormula<Product, double>
{
    public Expression<Func<Product, double>> Value { get => x => x.TotalStock; }
    public Expression<Func<Product, double>>[] Modifiers { get => new Expression<Func<Product, double>>[] { x => x.FreeStock }; }
    public FormulaOperator Operator { get => FormulaOperator.Subtract; }
    public FormulaType Type { get => FormulaType.Virtual; }
}
