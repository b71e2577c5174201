/*
 * Maps labour times from a Logikal project into hour and cost rows; ValidateQuery only runs the
 * base checks.
 */
using ObmeLor.Integration.Logikal;

namespace PrivaTor.Integrations.Logikal
{
    using ObmeLor.Integration;
    using ObmeLor.Integration.Quaravel;
    using System;
    using System.Collections.Generic;

    public class LogikalLabour : LogikalBOMItem, ILogikalLabour
    {
        /// <summary>
        /// Only main, positive times are kept, and minutes become hours summed per time type: 90
        /// and 30 minutes give 2.0.
        /// </summary>
        public static string SQL = @"select
    cast(t.[timetype] as text) as [Code],
    t.[name] as [Description], 
    sum(t.[totalminutes]/60.0) as [Quantity],
    c.[price] as [Cost]
from
    labourtimes t
join
    labourcosts c  on t.[timetype] = c.[type]
join
    elevations e on t.[elevationid] = e.[elevationid]
where
    t.[totalminutes] > 0.0 
and
    t.[ismain] = 1
group by
    t.[timetype],
    t.[Name],
    c.[price]";

        public TimeSpan Duration { get; set; }

        public override void ValidateQuery(string sql, List<string> errors)
        {
            base.ValidateQuery(sql, errors);
        }
    }
}
