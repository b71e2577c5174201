/*
 * Runs a scheduled script once its schedule is inside the lead time: it compiles the entity's
 * script text and calls Module.Execute. If the script returns true, the schedule's due date is
 * advanced and saved. A false result or an exception at run time leaves the schedule unchanged.
 * Execute returns true whenever the script compiled, and false when the script is not yet due,
 * when compilation fails, or when compiling throws.
 */
using System;
using ObmeLor.Configuration;
using Selnoto.Classes;
using Selnoto.Clients;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;

namespace Selnoto.TaskScheduler.Shared
{
    public class ScheduledScriptPlugin: SchedulePlugin<ScheduledScript>
    {
        public override bool Execute(Schedule schedule, ScheduledScript entity)
        {

            // The due window opens LeadTime days early: a DueDate on the 10th with a LeadTime of 3
            // gives a checkdate of the 7th, so any call from the 7th on runs the script.
            DateTime checkdate = schedule.DueDate.AddDays(-schedule.LeadTime);
            if (checkdate <= DateTime.Now)
            {
                Logger.Send(LogType.Info, ClientFactory.UserID, $"  * Executing Module.Execute()");
                var now = DateTime.Now;
                // When the rollover is not OriginalDate, this value (now plus the lead time) is
                // the base for the next due date.
                var due = now.AddDays(schedule.LeadTime);
                
                var script = new ScriptDocument(entity.Script);
                try
                {
                    if (script.Compile())
                    {
                        bool result = false;
                        try
                        {
                            // An exception here is logged and leaves result false, so the schedule
                            // is not advanced.
                            result = script.Execute("Module", "Execute", null);
                        }
                        catch (Exception ex)
                        {
                            Logger.Send(LogType.Error, ClientFactory.UserID, "Execute: " + CoreUtils.FormatException(ex));
                        }

                        if (result)
                        {
                            Logger.Send(LogType.Info, ClientFactory.UserID, $"  * Execute() returns true - updating schedule");
                            schedule.DueDate = schedule.GetNextDate(schedule.Rollover.Equals(ScheduleRollover.OriginalDate) ? schedule.DueDate : due);
                            new Client<Schedule>().Save(schedule, "Schedule Updated by Task (Due Date)");
                        }
                        else
                        {
                            Logger.Send(LogType.Info, ClientFactory.UserID, $"  * Execute() returns false - skipping schedule update");
                        }

                        return true;
                    }
                    else
                    {
                        Logger.Send(LogType.Error, ClientFactory.UserID, "Script failed to Compile:");
                        foreach (var message in script.Result.Split('\n'))
                        {
                            Logger.Send(LogType.Info, "", message);
                        }
                        return false;

                    }
                }
                catch (Exception ex)
                {
                    Logger.Send(LogType.Error, ClientFactory.UserID, "Compile: " + ex.Message);
                }
            }

            return false;
        }
    }
}
