/*
 * Maps Logikal estimation discounts to discount rows. Each row is tied to the supplier code of the
 * profiles or articles that use the discount, and the query text is checked for the four columns
 * these rows need.
 */
using System.Collections.Generic;
using ObmeLor.Integration.Quaravel;
using ObmeLor.Integration.Logikal;

namespace PrivaTor.Integrations.Logikal
{
    public class LogikalDiscount : LogikalItem, ILogikalDiscount
    {
        /// <summary>
        /// The inner union merges supplier and discount pairs from profiles and articles, so a pair
        /// found in both joins only once. Code and SupplierCode are upper-cased, and CustomerNo
        /// falls back to ActiveTitle only when it is null.
        /// </summary>
        public static string SQL = @"select distinct 
	upper(ed.name) as [Code], 
	ed.name as [Description], 
	upper(coalesce(s.[CustomerNo],s.[ActiveTitle])) as [SupplierCode], 
	ed.Discount as [Discount]
from 
    estimationdiscounts ed
join 
    (select distinct supplierid,lk_discountid from allprofiles union select distinct supplierid,lk_discountid from allarticles) a on a.lk_discountid = ed.estimationdiscountid
join 
    suppliers s on a.supplierid = S.supplierid";
        public string Code { get; set; }
        public string Description { get; set; }
        public string SupplierCode { get; set; }
        public double Discount { get; set; }
        public override void ValidateQuery(string sql, List<string> errors)
        {
            ValidateField(sql, "Code", errors);
            ValidateField(sql, "Description", errors);
            ValidateField(sql, "SupplierCode", errors);
            ValidateField(sql, "Discount", errors);
        }
        
    }
}
