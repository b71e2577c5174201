/*
 * Sums TotalQty across JobRequisitionItem rows whose Product.ID matches the Product's ID, with no
 * Filter override, so items needing 4 and 6 give a required total of 10.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class TotalRequiredAggregate : CoreAggregate<Product, JobRequisitionItem, double>
{
    public override Expression<Func<JobRequisitionItem, double>> Aggregate => x => x.TotalQty;

    public override Dictionary<Expression<Func<JobRequisitionItem, object>>, Expression<Func<Product, object>>>
        Links =>
        new()
        {
            { JobMaterialRequisitionItem => JobMaterialRequisitionItem.Product.ID, Product => Product.ID }
        };

    public override AggregateCalculation Calculation => AggregateCalculation.Sum;
}
