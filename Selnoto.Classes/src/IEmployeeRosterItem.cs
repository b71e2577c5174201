/*
 * Describes one numbered roster day: description, an Enabled flag, start, finish and break times,
 * a SplitShift flag with a second start, finish and break set, a Duration and an overtime link.
 */
using System;
using ObmeLor.Core;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Selnoto.Classes
{
    public interface IEmployeeRosterItem
    {
        Int32 Day { get; set; }

        String Description { get; set; }

        Boolean Enabled { get; set; }

        TimeSpan Start { get; set; }

        TimeSpan Finish { get; set; }

        TimeSpan Break { get; set; }

        bool SplitShift { get; set; }

        TimeSpan Start2 { get; set; }

        TimeSpan Finish2 { get; set; }

        TimeSpan Break2 { get; set; }

        Double Duration { get; set; }

        OvertimeLink Overtime { get; set; }
    }
}
