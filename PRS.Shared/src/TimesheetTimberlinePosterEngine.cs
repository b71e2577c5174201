/*
 * Declares a Timberline poster engine for TimeSheet records with TimesheetTimberlineSettings,
 * adding nothing to the base engine.
 */
using Selnoto.Classes;

using ObmeLor.Poster.Timberline;

namespace PRS.Shared
{
    public class TimesheetTimberlinePosterEngine<T> : TimberlinePosterEngine<TimeSheet, TimesheetTimberlineSettings>
    {
        public TimesheetTimberlinePosterEngine() : base()
        {
        }

    }
}
