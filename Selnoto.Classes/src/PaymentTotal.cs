/*
 * Sums BillPayment.Amount into Payment.Total, matching rows through BillPayment.Payment.ID against
 * Payment.ID. Payment.Total names this class in its Aggregate attribute. For example, a payment
 * split across two bills with amounts 100 and 50 totals 150.
 */
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    public class PaymentTotal : CoreAggregate<Payment, BillPayment, Double>
    {

        public override Expression<Func<BillPayment, Double>> Aggregate => x => x.Amount;
        public Expression<Func<BillPayment, Guid>> Link => x => x.Payment.ID;
        public override AggregateCalculation Calculation => AggregateCalculation.Sum;
        public override Dictionary<Expression<Func<BillPayment, Object>>, Expression<Func<Payment, Object>>> Links => new Dictionary<Expression<Func<BillPayment, Object>>, Expression<Func<Payment, Object>>>()
        {
            { BillPayment => BillPayment.Payment.ID, Payment => Payment.ID },
        };


        public PaymentTotal() : base() { }
    }
}
