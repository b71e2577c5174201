using ObmeLor.Core;
using System;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    /// <summary>
    /// Calculation of Supplier Balance - Total value of Bills less payments
    /// </summary>
    public class SupplierBalance : IFormula<Supplier, double>
    {
        /// <summary>
        /// Aggregated Column used for Billing
        /// </summary>
        public Expression<Func<Supplier, double>>? Value => x => x.TotalBills;

        /// <summary>
        /// Aggregated Column used for Payments
        /// </summary>
        public Expression<Func<Supplier, double>>[] Modifiers
            => new Expression<Func<Supplier, double>>[]
            {
                x => x.TotalPayments
            };

        /// <summary>
        /// Details of how formula works
        /// Payments are subtracted from the billed total
        /// </summary>
        public FormulaOperator Operator => FormulaOperator.Subtract;

        /// <summary>
        /// Details of how formula works
        /// </summary>
        public FormulaType Type => FormulaType.Virtual;
    }
}
