/*
 * Describes an extrusion profile line in a bill of materials, adding length, finish, perimeter,
 * cost, group and supplier values to what V6BOMItem carries. ValidateQuery checks a given SQL text
 * for each of these column names and collects problems in the caller's error list. Two static SQL
 * templates supply the default queries: one filtered by quote, one by quote items.
 */
using System.Collections.Generic;
using ObmeLor.Core;
using ObmeLor.Integration.V6;
using ObmeLor.Integration.Quaravel;

namespace PrivaTor.Integrations.V6;

/// <summary>
/// One set of properties serves both the V6 and Quaravel profile and BOM-item interfaces.
/// </summary>
public class V6Profile : V6BOMItem, IV6Profile, IQuaravelProfile, IQuaravelBOMItem
{
    /// <summary>
    /// BillOfMaterialsSQL fills this from bar_length or piece_length, while DesignSQL rounds
    /// piece_length to two places first.
    /// </summary>
    public double Length { get; set; }
    /// <summary>
    /// None of the default queries in this class select PaintPerimeter or AnodizePerimeter.
    /// </summary>
    public double PaintPerimeter { get; set; }
    public double AnodizePerimeter { get; set; }
    /// <summary>
    /// Also absent from both default queries here.
    /// </summary>
    public double MillCost { get; set; }

    /// <summary>
    /// BillOfMaterialsSQL selects Group and Supplier as empty strings, and DesignSQL leaves them
    /// out.
    /// </summary>
    public string Group { get; set; }
    public string Supplier { get; set; }
    /// <summary>
    /// DesignSQL reaches fincol through a left outer join, so a piece with no finish yields a NULL
    /// Finish there.
    /// </summary>
    public string Finish { get; set; }
    /// <summary>
    /// The inherited checks run first, then the profile's own columns are checked.
    /// </summary>
    public override void ValidateQuery(string sql, List<string> errors)
    {
        base.ValidateQuery(sql, errors);
        // These seven calls match the seven properties declared on this class, each checked by its
        // property name.
        ValidateField(sql, "Length", errors);
        ValidateField(sql, "Finish", errors);
        ValidateField(sql, "Group", errors);
        ValidateField(sql, "PaintPerimeter", errors);
        ValidateField(sql, "AnodizePerimeter", errors);
        ValidateField(sql, "MillCost", errors);
        ValidateField(sql, "Supplier", errors); 
    }

    /// <summary>
    /// Each "1=1" is later swapped for the quote filter, so both halves of the UNION get it. The
    /// first half counts cut bars per length and cost, the second sums pieces tagged 'C'.
    /// </summary>
    public static string BillOfMaterialsSQL = @"
select 
  e.EXTN_CODE as Code, 
  e.DESCR as Description, 
  f.FINCOL_CODE as Finish, 
  '' as [Group],
  '' as Supplier,
  bb.bar_length as Length, 
  bb.bars as Quantity, 
  bb.cost as Cost 
from 
  bom_cutplan bc 
  join extn e on bc.EXTN_LIB_ID = e.EXTN_LIB_ID 
  and bc.EXTN_ID = e.EXTN_ID 
  join fincol f on bc.FINCOL_LIB_ID = f.FINCOL_LIB_ID 
  and bc.FINCOL_ID = f.FINCOL_ID 
  join (
    select 
      BOM_CUTPLAN_ID, 
      BAR_LENGTH, 
      COST * bar_length as cost, 
      count(*) as bars 
    from 
      bom_bar 
    group by 
      BOM_CUTPLAN_ID, 
      bar_length, 
      cost
  ) bb on bb.BOM_CUTPLAN_ID = bc.BOM_CUTPLAN_ID 
  join (
    select 
      distinct bcp.BOM_CUTPLAN_ID, 
      q.QUOTE_ID, 
      q.quote_num, 
      q.QUOTE_NUM_SUFF, 
      q.quote_vers 
    from 
      bom_cutplan_piece bcp 
      join bom_piece bp on bcp.BOM_PIECE_ID = bp.BOM_PIECE_ID 
      join quote_item qi on bp.QUOTE_ITEM_ID = qi.QUOTE_ITEM_ID 
      join quote q on qi.QUOTE_ID = q.QUOTE_ID 
      and qi.quote_vers_start <= q.quote_vers and qi.quote_vers_stop >= q.quote_vers
  ) q on q.BOM_CUTPLAN_ID = bc.BOM_CUTPLAN_ID 
where 1=1 

UNION ALL

SELECT 
    e.extn_code as Code, 
    e.descr as Description, 
    f.FINCOL_CODE as Finish, 
    '' as [Group],
    '' as Supplier,
    bp.piece_length as Length, 
    sum(bp.piece_count) as Quantity, 
    bp.COST as Cost
FROM bom_piece bp 
join fincol f on bp.FINCOL_LIB_ID = f.FINCOL_LIB_ID and bp.FINCOL_ID = f.FINCOL_ID 
join extn e on e.extn_lib_id = bp.EXTN_LIB_ID and e.extn_id = bp.extn_id
join quote_item qi on bp.QUOTE_ITEM_ID = qi.QUOTE_ITEM_ID
join quote q on qi.quote_id = q.quote_id 
where 1=1
and qi.quote_vers_start <= q.quote_vers and qi.quote_vers_stop >= q.quote_vers
and bp.PIECE_TAG='C'
group by e.extn_code, e.descr, f.FINCOL_CODE, bp.PIECE_LENGTH, bp.cost

";

    /// <summary>
    /// The "1=1" is replaced by an item filter on qi.quote_item_id. Lengths are rounded to two
    /// places before costing and grouping.
    /// </summary>
    public static string DesignSQL = @"
select
    e.extn_code as Code,
    e.descr as Description,
    fc.fincol_code as Finish,
    round(bp.piece_length,2,1) as Length,
    e.cost_length * round(bp.piece_length,2,1) as Cost,
    sum(bp.PIECE_COUNT) as Quantity
from
    bom_piece bp
        join
    quote_item qi on bp.quote_item_id = qi.quote_item_id
        left outer join
    fincol fc on bp.fincol_lib_id = fc.fincol_lib_id and bp.fincol_id = fc.fincol_id
        join
    extn e on bp.extn_lib_id = e.extn_lib_id and bp.extn_id = e.extn_id
where
    1=1
group by 
    e.extn_code, 
    e.descr, 
    fc.fincol_code, 
    bp.piece_length, 
    e.cost_length
";
}
