/*
 * Describes Logikal profile rows and supplies two SQL texts to read them. DesignSQL reads one row
 * per piece from profiles, joined through insertions to elevations. BillOfMaterialsSQL reads
 * profilebars and sums quantities per group. Each alias that ValidateQuery checks has a property
 * of the same name.
 */
namespace PrivaTor.Integrations.Logikal;

using ObmeLor.Integration.Logikal;
using System.Collections.Generic;

/// <summary>
/// The base class supplies the shared BOM columns; this class adds the profile-specific aliases.
/// </summary>
public class LogikalProfile : LogikalBOMItem, ILogikalProfile
{
    /// <summary>
    /// One row per profile piece, with no grouping. Cost is Price × Length and MillCost is
    /// PriceGross × Length. For example, 0.02 × 6500 gives 130.
    /// </summary>
    public static string DesignSQL =
        @"select
    p.[ArticleCode_BaseNumber] as [Code],
    p.[description] as [Description],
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
    p.[length_output] as [Length],
    p.Perimeter as [AnodizePerimeter],
	p.[PerimeterBoundaryBox] as [PaintPerimeter],
    p.[Amount] as [Quantity],
    case p.[ArticleType] when 1 then 'Profiles' when 2 then 'Profiles' when 5 then 'Gasket' when 7 then 'Gasket' when 8 then 'Components' when 16 then 'Components' when 18 then 'Components' when 30 then 'Fills' else '???' end as [Group],
    p.[Price] * p.[Length] as [Cost],
    p.[PriceGross] * p.[Length] as [MillCost],
    coalesce(s.[CustomerNo],s.[ActiveTitle]) as [Supplier]
from
    profiles p 
left outer join colors c2
    on trim(c2.[colorname]) = trim(Substr(p.[articlecode_ordercode],Instr(p.[articlecode_ordercode], '.') + 1))
left outer join colors c
    on c.[colorid] = coalesce(c2.[ColorID],p.[lk_ColorID])     
join
    insertions i on p.[insertionid] = i.[insertionid]
join
    elevations e on i.[elevationid] = e.[elevationid]
left outer join
    suppliers s on p.[LK_SupplierID] = s.[SupplierID]";

    /// <summary>
    /// Sums Amount across profile bars. Bars that differ in code, length, colour, type, supplier,
    /// perimeters or either cost expression stay in separate rows.
    /// </summary>
    public static string BillOfMaterialsSQL =
        @"select
    sum(p.[Amount]) as [Quantity],
    case p.[ArticleType] when 1 then 'Profiles' when 2 then 'Profiles' when 5 then 'Gasket' when 7 then 'Gasket' when 8 then 'Components' when 16 then 'Components' when 18 then 'Components' when 30 then 'Fills' else '???' end as [Group],
    coalesce(s.[CustomerNo],s.[ActiveTitle]) as [Supplier],
    p.[ArticleCode_BaseNumber] as [Code],
    p.[description] as [Description],
	p.Perimeter as [AnodizePerimeter],
	p.[PerimeterBoundaryBox] as [PaintPerimeter],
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
    p.[Length] as [Length],
    p.[PriceGross]*p.[Length] as [MillCost],
    p.[Price]*p.[Length] as [Cost]
from
    profilebars p 
left outer join colors c2
    on trim(c2.[colorname]) = trim(Substr(p.[articlecode_ordercode],Instr(p.[articlecode_ordercode], '.') + 1))
left outer join colors c
    on c.[colorid] = coalesce(c2.[ColorID],p.[lk_ColorID])        
left outer join
    suppliers s on p.[SupplierID] = s.[SupplierID]
group by
	p.[ArticleCode],
	p.[Description],
	p.[Length],
	c.[ColorName],
	p.[ArticleType],
    coalesce(s.[CustomerNo],s.[ActiveTitle]),
	(p.[PriceGross]-p.[PriceCoating])*p.[Length],
	p.[Perimeter],
	p.[PerimeterBoundaryBox],
	p.[PriceGross]*p.[Length]
     ";
    
    /// <summary>
    /// DesignSQL fills this from length_output but computes costs from the Length column;
    /// BillOfMaterialsSQL uses Length for both.
    /// </summary>
    public double Length { get; set; }
    /// <summary>
    /// Taken from PerimeterBoundaryBox, while AnodizePerimeter is taken from Perimeter.
    /// </summary>
    public double PaintPerimeter { get; set; }
    public double AnodizePerimeter { get; set; }
    /// <summary>
    /// PriceGross × Length, set beside Cost, which uses Price; for example 0.03 × 6500 gives 195.
    /// </summary>
    public double MillCost { get; set; }

    /// <summary>
    /// ArticleType maps 1 and 2 to Profiles, 5 and 7 to Gasket, 8, 16 and 18 to Components, 30 to
    /// Fills, and any other value to '???'.
    /// </summary>
    public string Group { get; set; }
    public string Supplier { get; set; }
    /// <summary>
    /// Upper-cased. The colour is first matched by name against the order code text after its first
    /// '.', falling back to lk_ColorID. When ColorTypeSupplier is -1, PowderID "p1" with Thickness
    /// "60" gives "P1-60", no thickness gives "P1", and no powder gives the colour name.
    /// </summary>
    public string Finish { get; set; }

    /// <summary>
    /// Both profile queries must expose all of these aliases as well as the base BOM columns.
    /// </summary>
    public override void ValidateQuery(string sql, List<string> errors)
    {
        // The base BOM column checks run before the profile-specific checks.
        base.ValidateQuery(sql, errors);
        ValidateField(sql, nameof(Length), errors);
        ValidateField(sql, nameof(Finish), errors);
        ValidateField(sql, nameof(Group), errors);
        ValidateField(sql, nameof(Supplier), errors);
        ValidateField(sql, nameof(PaintPerimeter), errors);
        ValidateField(sql, nameof(AnodizePerimeter), errors);
        ValidateField(sql, nameof(MillCost), errors);
    }
}
