/*
 * Maps gasket rows from a Logikal bill of materials. SQL reads articles of types 5 and 7 with
 * their finish, length, supplier, quantity and cost, and ValidateQuery checks that a query
 * supplies the columns these properties need.
 */
namespace PrivaTor.Integrations.Logikal
{
    using ObmeLor.Integration.Logikal;
    using System.Collections.Generic;

    public class LogikalGasket : LogikalBOMItem, ILogikalGasket
    {
        /// <summary>
        /// Quantity converts total length into pack units times the elevation count: an article of
        /// length 6000 with pusize 3000 on an elevation with Amount 2 gives 6000/3000*2 = 4. Cost
        /// is unit price times pusize. Finish prefers the colour named after the first dot of the
        /// order code and falls back to the article's own colour. Powder colours use PowderID, or
        /// PowderID-Thickness when a thickness is set.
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
    a.[pusize] as [Length],
    case a.[ArticleType] 
        when 1 then 'Profiles' 
        when 2 then 'Profiles' 
        when 5 then 'Gasket' 
        when 7 then 'Gasket' 
        when 8 then 'Components' 
        when 16 then 'Components' 
        when 18 then 'Components' 
        when 30 then 'Fills' 
        else '???' end 
    as [Group],
    coalesce(s.[CustomerNo],s.[ActiveTitle]) as [Supplier],
    sum(a.[length]/a.[pusize] * e.[Amount]) as [Quantity], 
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
    a.[ArticleType] in (5,7)
group by 
	a.[ArticleCode_BaseNumber],
	a.[description],
	a.[Price],
    a.[ArticleType],
    coalesce(s.[CustomerNo],s.[ActiveTitle])";

        public string Group { get; set; }
        public string Supplier { get; set; }
        public string Finish { get; set; }
        public double Length { get; set; }

        public override void ValidateQuery(string sql, List<string> errors)
        {
            // Base checks run first, then the four gasket-specific columns; each missing one adds
            // one error.
            base.ValidateQuery(sql, errors);
            ValidateField(sql, nameof(Group), errors);
            ValidateField(sql, nameof(Supplier), errors);
            ValidateField(sql, nameof(Finish), errors);
            ValidateField(sql, nameof(Length), errors);
        }
    }
}
