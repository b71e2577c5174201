/*
 * A supplier row with a code and a description. ValidateQuery requires a query that aliases both
 * columns.
 */
using System.Collections.Generic;
using ObmeLor.Integration.V6;
using ObmeLor.Integration.Quaravel;

namespace PrivaTor.Integrations.V6;

public class V6Supplier : V6Object, IV6Supplier, IQuaravelSupplier
{
    public string Code { get; set; }
    public string Description { get; set; }

    public override void ValidateQuery(string sql, List<string> errors)
    {
        ValidateField(sql, "Code", errors);
        ValidateField(sql, "Description", errors);
    }
}
