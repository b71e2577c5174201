/*
 * Maps Logikal colours to Quaravel styles. SQL derives each colour's code, description, style type
 * and coating cost, and ValidateQuery checks that a query supplies those four columns.
 */
namespace PrivaTor.Integrations.Logikal
{
    using ObmeLor.Integration.Quaravel;
    using ObmeLor.Integration.Logikal;
    using System.Collections.Generic;

    public class LogikalStyle : LogikalItem, ILogikalStyle
    {
        /// <summary>
        /// The string is interpolated once, so column aliases come from nameof and style types are
        /// written as the enum's integer values. Supplier colours use ColorName for the code and
        /// ColorDescription or ColorName for the text. Other colours with ColorName 'Red', PowderID
        /// P1 and Thickness 60 give Code 'P1-60' and Description 'Red 60 (P1)'. Colours with no
        /// matching profile bar cost 0.0, and distinct drops duplicate rows from the join.
        /// </summary>
        public static string SQL =
@$"select distinct 
    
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
    end) as [{nameof(Code)}],
	
    case c.[ColorTypeSupplier]
        when -1 then 
            case coalesce(c.[PowderID],'')
                when '' then c.[ColorName]
                else case coalesce(c.[Thickness],'')
                    when '' then printf('%s (%s)',c.[ColorName],c.[PowderID])
                    else printf('%s %s (%s)',c.[ColorName],c.[Thickness],c.[PowderID])
                end
            end	
        else coalesce(c.[ColorDescription],c.[ColorName])
    end as [{nameof(Description)}],
        
    case c.[ColorTypeSupplier] 
        when -1 then 
            case c.[ColorType]
                when 0 then {(int)QuaravelStyleType.Polyester}
                when 1 then {(int)QuaravelStyleType.Anodize}
                when 2 then {(int)QuaravelStyleType.PVC}
                when 3 then {(int)QuaravelStyleType.PowderCoating}
                else {(int)QuaravelStyleType.None}
            end
        else {(int)QuaravelStyleType.Supplier}
    end as [{nameof(StyleType)}],

	coalesce(b.[PriceCoating],0.0) as [{nameof(Cost)}]

from 
    Colors c
left outer join
    profilebars b on c.[ColorId] = b.[LK_ColorId]
where
    coalesce(c.[ColorName], '') <> ''";

        public string Code { get; set; }
        public string Description { get; set; }
        public double Cost { get; set; }
        public QuaravelStyleType StyleType { get; set; }

        public override void ValidateQuery(string sql, List<string> errors)
        {
            // Each missing alias adds one error.
            ValidateField(sql, nameof(Code), errors);
            ValidateField(sql, nameof(Description), errors);
            ValidateField(sql, nameof(Cost), errors);
            ValidateField(sql, nameof(StyleType), errors);
        }
    }
}
