/*
 * Multiplies a delivery item's Height by its Width and by a fixed 0.000001 factor, as a count-type
 * multiplication formula.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class DeliveryItemArea : IFormula<DeliveryItem, double>
    {
        public Expression<Func<DeliveryItem, double>> Value => x => x.Height;
        public Expression<Func<DeliveryItem, double>>[] Modifiers => [x => x.Width, x => 0.000001F];
        public FormulaOperator Operator => FormulaOperator.Multiplication;
        public FormulaType Type => FormulaType.Count;
    }
}
