using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    /// <summary>
    ///     Aggregated Value of Supplier Total Payments - Total amount paid against all Bills of a Supplier
    /// </summary>
    public class SupplierTotalPayments : CoreAggregate<Supplier, BillPayment, double>
    {
        /// <summary>
        ///     Details of the aggregated values
        ///     The Amount of all BillPayments for all Bills of each supplier
        /// </summary>
        public override Expression<Func<BillPayment, double>>? Aggregate => x => x.Amount;
        /// <summary>
        ///     Details of calculation
        /// </summary>
        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        /// <summary>
        ///     Details of Link between aggregated col and Parent col
        /// </summary>
        public override Dictionary<Expression<Func<BillPayment, object?>>?,
            Expression<Func<Supplier, object?>>?> Links =>
            new()
            {
               {
                    BillPayment => BillPayment.Bill.Supplier.ID,
                    Supplier => Supplier.ID
                }
            };
    }
}
