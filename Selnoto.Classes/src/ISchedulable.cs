/*
 * Declares an active schedule count for schedulable records and a schedule action carrying a
 * completion date and schedule link.
 */
using System;
using ObmeLor.Core;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Selnoto.Classes
{
    public interface ISchedulable
    {
        [NullEditor]
        Int32 ActiveSchedules { get; set; }
    }

    public interface IScheduleAction
    {
        DateTime Completed { get; set; }

        ScheduleLink Schedule { get; set; }
    }
}
