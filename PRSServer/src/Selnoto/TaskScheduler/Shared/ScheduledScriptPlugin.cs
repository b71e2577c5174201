/*
 * Runs a stored script when its schedule is due, replacing the task and job creation of the base
 * plugin. The script is compiled and Module.Execute is called on it. The due date moves on only if
 * the script returns true: from the old due date for FromDueDate, otherwise from the time of this
 * run plus the lead time. The method returns true whenever the script compiled, even if it failed
 * or returned false. It returns false when not due, when compilation failed, or when an exception
 * escapes the inner handler; that exception is logged with the "Compile:" prefix. Compiler output
 * is logged line by line on failure.
 */
using Selnoto.Classes;
using ObmeLor.Scripting;
using ObmeLor.Clients;
using ObmeLor.Core;
using System;
using System.Threading.Tasks;

namespace Selnoto.TaskScheduler.Shared
{
    public class ScheduledScriptPlugin : SchedulePlugin<ScheduledScript>
    {
        public override bool Execute(Schedule schedule, ScheduledScript entity)
        {
            if(schedule.DueDate.AddDays(0-schedule.LeadTime) <= DateTime.Now)
            { 
                Logger.Send(LogType.Information, ClientFactory.UserID, "  * Executing Module.Execute()");

                DateTime ExecuteDate = DateTime.Now;
                // Example: run on Monday at 09:00 with a lead time of 2 days; for non-FromDueDate
                // rollovers the next date is GetNextDate of Wednesday at 09:00.
                DateTime NextDueDate = ExecuteDate.AddDays(schedule.LeadTime);

                ScriptDocument doc = new ScriptDocument(entity.Script);
                try
                {
                    if(doc.Compile())
                    {
                        bool result = false;
                        try
                        {
                            // A script that throws, or returns something other than a bool, leaves
                            // result false, so the schedule is not advanced.
                            result = (bool)doc.Execute("Module", "Execute");
                        }
                        catch (Exception e)
                        {
                            Logger.Send(LogType.Error, ClientFactory.UserID, "Execute: " + CoreUtils.FormatException(e));
                        }
                        if (result)
                        {
                            Logger.Send(LogType.Information, ClientFactory.UserID, "  * Execute() returns true - updating schedule");
                            schedule.DueDate = schedule.GetNextDate(schedule.Rollover.Equals(ScheduleRollover.FromDueDate)? schedule.DueDate: NextDueDate);
                            new Client<Schedule>().Save(schedule, "Schedule Updated by Task (Due Date)");
                        }
                        else
                        {
                            Logger.Send(LogType.Information, ClientFactory.UserID, "  * Execute() returns false - skipping schedule update");
                        }
                        return true;
                    }
                    else
                    {
                        Logger.Send(LogType.Error, ClientFactory.UserID, "Script failed to Compile:");
                        foreach(string line in doc.Result.Split('\n'))
                        {
                            Logger.Send(LogType.Information, "", line);
                        }
                        return false;
                    }
                }
                catch(Exception e)
                {
                    Logger.Send(LogType.Error, ClientFactory.UserID, "Compile: " + e.Message);
                }
            }
            return false;
        }
    }
}
