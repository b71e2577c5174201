/*
 * Child definitions that select a time sheet's assignments. Assignments are matched on employee
 * and date, and those with a zero actual start are filtered out. Each subclass's sort order
 * decides whether the earliest or the latest start comes first.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public abstract class TimeSheetDayAssignment : IChildEntityDefinition<TimeSheet, Assignment>
    {
        public abstract SortOrder<Assignment> Sort { get; set; }

        /// <summary>
        /// Each pair maps an Assignment path to the TimeSheet path it must equal. A new dictionary
        /// is built on every read.
        /// </summary>
        public Dictionary<Expression<Func<Assignment, object>>, Expression<Func<TimeSheet, object>>> Links =>
            new()
            {
                { x => x.Employee.ID, x => x.Employee.ID },
                { x => x.Date, x => x.Date },
            };

        /// <summary>
        /// A start of exactly midnight equals TimeSpan.Zero, so it is excluded too.
        /// </summary>
        public Filter<Assignment> Filter { get; set; } = Filter<Assignment>.Where(x => x.Actual.Start).IsNotEqualTo(TimeSpan.Zero);
    }

    public class TimeSheetDayFirstAssignment : TimeSheetDayAssignment
    {
        /// <summary>
        /// Ties on start fall back to Number. For example, two 08:00 starts numbered 3 and 5 order
        /// 3, then 5.
        /// </summary>
        public override SortOrder<Assignment> Sort { get; set; } = new SortOrder<Assignment>(x => x.Actual.Start, SortDirection.Ascending)
            .ThenBy(x => x.Number, SortDirection.Ascending);

        public TimeSheetDayFirstAssignment()
        {
        }
    }
    
    public class TimeSheetDayLastAssignment : TimeSheetDayAssignment
    {
        /// <summary>
        /// Both keys descend, so the latest start comes first and ties go to the higher Number.
        /// </summary>
        public override SortOrder<Assignment> Sort { get; set; } = new SortOrder<Assignment>(x => x.Actual.Start, SortDirection.Descending)
            .ThenBy(x => x.Number, SortDirection.Descending);


        public TimeSheetDayLastAssignment()
        {
        }
    }
}
