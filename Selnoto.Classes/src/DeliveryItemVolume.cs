/*
 * Multiplies a delivery item's Height, Width and Length together, declared as a count-type
 * multiplication formula.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class DeliveryItemVolume : IFormula<DeliveryItem, double>
    {
        public Expression<Func<DeliveryItem, double>> Value => x => x.Height;
        public Expression<Func<DeliveryItem, double>>[] Modifiers => [x => x.Width, x => x.Length];
        public FormulaOperator Operator => FormulaOperator.Multiplication;
        public FormulaType Type => FormulaType.Count;
    }
}
