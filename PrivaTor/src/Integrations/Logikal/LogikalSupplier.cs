/*
 * Maps Logikal suppliers to codes and names; ValidateQuery checks for both columns.
 */
using System.Collections.Generic;
using ObmeLor.Core;
using ObmeLor.Integration.Quaravel;
using ObmeLor.Integration.Logikal;

namespace PrivaTor.Integrations.Logikal
{
    public class LogikalSupplier: LogikalItem, ILogikalSupplier
    {
        /// <summary>
        /// Code is CustomerNo when present, else ActiveTitle, upper-cased; this is the same choice
        /// the part queries use for Supplier, before upper-casing.
        /// </summary>
        public static string SQL = @"select
    upper(coalesce(s.[CustomerNo],s.[ActiveTitle])) as [Code],
    s.[ActiveTitle] as [Description]
from
    suppliers s";

        
        public string Code { get; set; }
        public string Description { get; set; }

        public override void ValidateQuery(string sql, List<string> errors)
        {
            ValidateField(sql, nameof(Code), errors);
            ValidateField(sql, nameof(Description), errors);
        }
    }
}
