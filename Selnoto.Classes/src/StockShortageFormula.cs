/*
 * Derives a virtual Product value as TotalStock minus Required, so 20 in stock against 30 required
 * gives -10. The result is negative whenever requirements exceed stock.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class StockShortageFormula : IFormula<Product, double>
{
    public Expression<Func<Product, double>> Value { get => x => x.TotalStock; }
    public Expression<Func<Product, double>>[] Modifiers { get => new Expression<Func<Product, double>>[] { x => x.Required }; }
    public FormulaOperator Operator { get => FormulaOperator.Subtract; }
    public FormulaType Type { get => FormulaType.Virtual; }
}
