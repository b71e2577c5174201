/*
 * Base for Logikal bill-of-materials lines. It gives each line a code, description, quantity and
 * cost, and checks a SQL text for those four column names.
 */
using System.Collections.Generic;
using ObmeLor.Integration;
using ObmeLor.Integration.Quaravel;
using ObmeLor.Integration.Logikal;

namespace PrivaTor.Integrations.Logikal
{
    public abstract class LogikalBOMItem : LogikalItem, IIntegrationBOMItem, ILogikalBOMItem
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public double Quantity { get; set; }
        public double Cost { get; set; }
        
        /// <summary>
        /// LogikalComponent calls this first, so these four names are checked before its own.
        /// </summary>
        public override void ValidateQuery(string sql, List<string> errors)
        {
            ValidateField(sql, "Code", errors);
            ValidateField(sql, "Description", errors);
            ValidateField(sql, "Quantity", errors);
            ValidateField(sql, "Cost", errors);
        }
    }
}
