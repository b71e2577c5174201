using System.Collections.Generic;
using ObmeLor.Integration.Quaravel;

namespace PrivaTor.Integrations.V6;

/// <summary>
/// One bill of materials line read from V6; every BOM query must alias these four columns.
/// </summary>
public abstract class V6BOMItem : V6Object, IQuaravelBOMItem
{
    public string Code { get; set; }
    public string Description { get; set; }
    public double Quantity { get; set; }
    public double Cost { get; set; }

    public override void ValidateQuery(string sql, List<string> errors)
    {
        ValidateField(sql, "Code", errors);
        ValidateField(sql, "Description", errors);
        ValidateField(sql, "Quantity", errors);
        ValidateField(sql, "Cost", errors);
    }
}
