/*
 * Maps glass panes from a Logikal project. SQL lists each glass record with its sizes, treatment
 * and supplier, and ValidateQuery checks that a query supplies those columns.
 */
namespace PrivaTor.Integrations.Logikal
{
    using ObmeLor.Integration.Logikal;
    using System.Collections.Generic;

    public class LogikalGlass : LogikalBOMItem, ILogikalGlass
    {
        /// <summary>
        /// Quantity multiplies panes per insertion by the elevation's Amount, so 2 panes on an
        /// elevation built 3 times gives 6. Location is an empty literal and Group a fixed 'Glass',
        /// so both columns still exist.
        /// </summary>
        public static string SQL = @"select
    g.[Name] as [Code],
    g.[Description] as [Description],
    g.[height_output] as [Height],
    g.[width_output] as [Width], 
    g.[Configuration] as [Treatment],
    '' as [Location],
    'Glass' as [Group],
    coalesce(s.[CustomerNo],s.[ActiveTitle]) as [Supplier],
    g.[Amount] * e.[Amount] as [Quantity],
    g.[Price] as [Cost]
from 
    glass g
join
    insertions i on g.[insertionid] = i.[insertionid]
join
    elevations e on i.[elevationid] = e.[elevationid]
left outer join
    suppliers s on g.[LK_SupplierID] = s.[SupplierID]";

        public string Group { get; set; }
        public string Supplier { get; set; }
        public string Treatment { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
        public string Location { get; set; }

        public override void ValidateQuery(string sql, List<string> errors)
        {
            // Base checks come before the six glass columns.
            base.ValidateQuery(sql, errors);
            ValidateField(sql, nameof(Treatment), errors);
            ValidateField(sql, nameof(Height), errors);
            ValidateField(sql, nameof(Width), errors);
            ValidateField(sql, nameof(Location), errors);
            ValidateField(sql, nameof(Group), errors);
            ValidateField(sql, nameof(Supplier), errors);
        }
    }
}
