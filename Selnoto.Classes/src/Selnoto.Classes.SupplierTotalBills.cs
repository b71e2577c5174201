using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
///     Aggregated Value of Supplier Total Bills - Total value of all Bill lines
/// </summary>
public class SupplierTotalBills : CoreAggregate<Supplier, BillLine, double>
{
    /// <summary>
    ///     Details of the aggregated values
    ///     The Total of all BillLine for all Bills of each supplier
    /// </summary>
    public override Expression<Func<BillLine, double>>? Aggregate => x => x.IncTax;
    /// <summary>
    ///     Details of calculation
    /// </summary>
    public override AggregateCalculation Calculation => AggregateCalculation.Sum;

    /// <summary>
    ///     Details of Link between aggregated col and Parent col
    /// </summary>
    public override Dictionary<Expression<Func<BillLine, object?>>?, Expression<Func<Supplier, object?>>?>
        Links =>
        new()
        {
            {
                BillLine => BillLine.Bill.Supplier.ID, Supplier => Supplier.ID
            }
        };

}
