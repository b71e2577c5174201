/*
 * Maps Logikal article rows to component lines. The static SQL reads each article with its
 * elevation, supplier and colour, and the extra properties here receive its Group, Supplier,
 * Finish and PackSize columns. ValidateQuery checks a query text for every column this class and
 * its base need.
 */
using System.Collections.Generic;
using ObmeLor.Integration.Quaravel;
using ObmeLor.Integration.Logikal;

namespace PrivaTor.Integrations.Logikal
{
    public class LogikalComponent : LogikalBOMItem, ILogikalComponent
    {
        
        /// <summary>
        /// Quantity is units divided by pack size times the elevation amount, summed per group: 12
        /// units, pack 6 and amount 3 give 6. Cost is Price times pack size, so 2.5 and 6 give 15.
        /// The colour is matched first by the order code text after its first dot ("ABC.RED" gives
        /// "RED"), and otherwise by lk_ColorID. For supplier colour type -1 the finish is PowderID,
        /// or PowderID-Thickness when a thickness exists, in upper case. The where clause drops
        /// types 5 and 7.
        /// </summary>
        public static string SQL = @"select
    a.[ArticleCode_BaseNumber] as [Code], 
    a.[description] as [Description], 
    upper(case c.[ColorTypeSupplier]
        when -1 then 
            case coalesce(c.[PowderID],'')
                when '' then c.[ColorName]
                else case coalesce(c.[Thickness],'')
                    when '' then c.[PowderID]
                    else printf('%s-%s',c.[PowderID],c.[Thickness])
                end
			end	
        else c.[ColorName]
    end) as [Finish],
    a.[pusize] as [PackSize], 
    case a.[ArticleType] 
        when 1 then 'Profiles' 
        when 2 then 'Profiles' 
        when 5 then 'Gasket' 
        when 7 then 'Gasket' 
        when 8 then 'Components' 
        when 16 then 'Components' 
        when 18 then 'Components' 
        when 30 then 'Fills' 
        else '???' 
    end as [Group],
    coalesce(s.[CustomerNo],s.[ActiveTitle]) as [Supplier],
    sum(a.[units]/a.[pusize] * e.[Amount]) as [Quantity], 
    a.[Price]*a.[pusize] as [Cost]
from
    articles a
join
    insertions i on a.[insertionid] = i.[insertionid]
join
    elevations e on i.[elevationid] = e.[elevationid]
left outer join
    suppliers s on a.[LK_SupplierID] = s.[SupplierID]
left outer join colors c2
    on trim(c2.[colorname]) = trim(Substr(a.[articlecode_ordercode],Instr(a.[articlecode_ordercode], '.') + 1))
left outer join colors c
    on c.[colorid] = coalesce(c2.[ColorID],a.[lk_ColorID])
where
    a.[ArticleType] not in (5,7)
group by 
	a.[ArticleCode_BaseNumber],
	a.[description],
	a.[Price],
    a.[ArticleType],
    coalesce(s.[CustomerNo],s.[ActiveTitle])";

        public string Group { get; set; }
        public string Supplier { get; set; }
        public string Finish { get; set; }
        public double PackSize { get; set; }
        /// <summary>
        /// Base fields are checked first, then the four component columns, and all failures go into
        /// the same errors list.
        /// </summary>
        public override void ValidateQuery(string sql, List<string> errors)
        {
            base.ValidateQuery(sql, errors);
            ValidateField(sql, "Group", errors);
            ValidateField(sql, "Supplier", errors);
            ValidateField(sql, "Finish", errors);
            ValidateField(sql, "PackSize", errors);
        }
    }
}
