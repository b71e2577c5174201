/*
 * Declares aggregates over customers: the sum of invoice-line amounts including tax, the sum of
 * receipt amounts, and a count of customers whose account is a given customer. The Links maps join
 * each child key to the customer's ID. A formula then subtracts receipts from sales to give a
 * balance.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

using ObmeLor.Core;

namespace Selnoto.Classes;

public class CustomerSales : CoreAggregate<Customer, InvoiceLine, double>
{
    public override Expression<Func<InvoiceLine, double>> Aggregate => x => x.IncTax;

    public override AggregateCalculation Calculation => AggregateCalculation.Sum;

    public override Dictionary<Expression<Func<InvoiceLine, object>>, Expression<Func<Customer, object>>> Links => 
        new()
        {
            [InvoiceLine => InvoiceLine.Invoice.Customer.ID] = Customer => Customer.ID
        };
}

public class CustomerReceipts : CoreAggregate<Customer, InvoiceReceipt, double>
{
    public override Expression<Func<InvoiceReceipt, double>> Aggregate => x => x.Amount;

    public override AggregateCalculation Calculation => AggregateCalculation.Sum;

    public override Dictionary<Expression<Func<InvoiceReceipt, object>>, Expression<Func<Customer, object>>> Links => new()
        {
            [InvoiceReceipt => InvoiceReceipt.Invoice.Customer.ID] = Customer => Customer.ID
        };
}

public class CustomerSites : CoreAggregate<Customer, Customer, Guid>
{
    public override Expression<Func<Customer, Guid>> Aggregate => Customer => Customer.ID;

    public override AggregateCalculation Calculation => AggregateCalculation.Count;

    public override Dictionary<Expression<Func<Customer, object>>, Expression<Func<Customer, object>>> Links => new()
    {
        [Customer => Customer.Account.ID] = Customer => Customer.ID
    };
}

public class CustomerBalance : IFormula<Customer, double>
{
    public FormulaOperator Operator => FormulaOperator.Subtract;

    public FormulaType Type => FormulaType.Simple;

    /// <summary>
    /// With TotalSales 500 and TotalReceipts 200, the Subtract operator applies the single modifier
    /// and gives a balance of 300.
    /// </summary>
    public Expression<Func<Customer, double>> Value => x => x.TotalSales;

    public Expression<Func<Customer, double>>[] Modifiers =>
    [
        x => x.TotalReceipts
    ];
}
