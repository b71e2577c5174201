/*
 * Totals bill-of-materials item quantities into job material records as a sum. An item counts
 * toward a material when its job, product and style IDs match and the link pairs built for both
 * Dimensions values also match. Only items whose bill of materials has an Approved value other
 * than DateTime.MinValue are included.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class JobMaterialBOMAggregate : 
    CoreAggregate<JobMaterial, JobBillOfMaterialsItem, double>
{
    public override Expression<Func<JobBillOfMaterialsItem, double>> Aggregate => x => x.Quantity;

    public override AggregateCalculation Calculation => AggregateCalculation.Sum;

    public override Dictionary<Expression<Func<JobBillOfMaterialsItem, object>>, Expression<Func<JobMaterial, object>>> Links
    {
        get
        {
            var result = new Dictionary<Expression<Func<JobBillOfMaterialsItem, object>>, Expression<Func<JobMaterial, object>>>
            {
                { JobBillOfMaterialsItem => JobBillOfMaterialsItem.Job.ID, JobMaterial => JobMaterial.Job.ID },
                { JobBillOfMaterialsItem => JobBillOfMaterialsItem.Product.ID, JobMaterial => JobMaterial.Product.ID },
                { JobBillOfMaterialsItem => JobBillOfMaterialsItem.Style.ID, JobMaterial => JobMaterial.Style.ID }
            };
            // The dimension link pairs are appended after the three ID pairs, so a match also
            // depends on the dimensions of both sides.
            result.AddRange(Dimensions.GetLinks<JobBillOfMaterialsItem, JobMaterial>(x => x.Dimensions, x => x.Dimensions));
            return result;
        }
    }
        
    public override Filter<JobBillOfMaterialsItem> Filter =>
        Filter<JobBillOfMaterialsItem>.Where(x => x.BillOfMaterials.Approved).IsNotEqualTo(DateTime.MinValue);
}
