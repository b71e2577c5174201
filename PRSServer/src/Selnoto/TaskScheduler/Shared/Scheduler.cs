/*
 * Polls all active schedules and hands each one to the plugin for its document class. A pass loads
 * the schedules, skips classes with no plugin and bulk-loads the linked entities once per class.
 * It then calls Execute for each schedule whose entity was found. Start runs the first pass
 * immediately. Each pass disables the timer while it works and re-enables it at the end, so passes
 * never overlap. The gap between passes is measured from the end of one pass to the start of the
 * next.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Selnoto.TaskScheduler.Shared
{
    public class Scheduler
    {
        private Timer timer;

        public TimeSpan Interval { get; set; }

        /// <summary>
        /// Class registration happens before any client is used, so that entity names can be
        /// resolved by the plugin factory.
        /// </summary>
        public Scheduler()
        {
            CoreUtils.RegisterClasses();
            SelnotoUtils.RegisterClasses();

            Interval = new TimeSpan(0, 1, 0);
            // The timer reads Interval only here, so assigning Interval later does not change the
            // polling period.
            timer = new Timer(Interval.TotalMilliseconds);
            timer.Elapsed += CheckSchedules;
        }

        /// <summary>
        /// Runs synchronously on the caller's thread; the timer only starts once this first pass
        /// has finished.
        /// </summary>
        public void Start()
        {
            DoCheckSchedules();
        }

        /// <summary>
        /// A pass already running re-enables the timer when it finishes.
        /// </summary>
        public void Stop()
        {
            timer.Enabled = false;
        }

        /// <summary>
        /// Loads one record by ID for the five listed types; any other type, or a missing record,
        /// gives null.
        /// </summary>
        private Object GetEntity(Type type, Guid id)
        {
            if(type == typeof(Equipment))
            {
                return new Client<Equipment>().Load(Filter<Equipment>.Where(x => x.ID).IsEqualTo(id)).FirstOrDefault();
            }
            if(type == typeof(Customer))
            {
                return new Client<Customer>().Load(Filter<Customer>.Where(x => x.ID).IsEqualTo(id)).FirstOrDefault();
            }
            if( type == typeof(Employee))
            {
                return new Client<Employee>().Load(Filter<Employee>.Where(x => x.ID).IsEqualTo(id)).FirstOrDefault();
            }
            if( type == typeof(CustomModule))
            {
                return new Client<CustomModule>().Load(Filter<CustomModule>.Where(x => x.ID).IsEqualTo(id)).FirstOrDefault();
            }
            if( type == typeof(ScheduledScript))
            {
                return new Client<ScheduledScript>().Load(Filter<ScheduledScript>.Where(x=>x.ID).IsEqualTo(id)).FirstOrDefault();
            }
            return null;
        }

        private void DoCheckSchedules()
        {
            // Disabled first so a tick cannot start a second pass while this one is still running.
            timer.Enabled = false;

            Logger.Send(LogType.Information, ClientFactory.UserID, "Checking Schedules");

            Client<Schedule> client = new Client<Schedule>();
            try
            {
                // Only active schedules that name both a class and a document are loaded.
                var schedules = client.Load(Filter<Schedule>.Where(x => x.DocumentClass).IsNotEqualTo("").And(x => x.DocumentID).IsNotEqualTo(Guid.Empty).And(x => x.Active).IsEqualTo(true));
                var roles = new Client<EmployeeRole>().Load();
                
                // Group schedules by Document Class, so we can bulk load the documents
                Dictionary<String, ObmeLor.Core.Entity[]> documents = new Dictionary<String, ObmeLor.Core.Entity[]>();

                for (int i = 0; i < schedules.Length; i++)
                {
                    var schedule = schedules[i];
                    if (schedule.DocumentClass != "" && schedule.DocumentID != Guid.Empty)
                    {   
                        ISchedulePlugin plugin = SchedulePluginFactory.GetPlugin(schedule.DocumentClass);
                        if (plugin == null)
                        {
                            Logger.Send(LogType.Error, ClientFactory.UserID, "No plugin for " + schedule.DocumentClass);
                            continue;
                        }
                        
                        // Example: three Equipment schedules and two Customer schedules cause two
                        // entity loads in total; the first schedule of each class fetches the IDs
                        // of all schedules of that class.
                        if(!documents.ContainsKey(schedule.DocumentClass))
                        {
                            var ids = schedules.Where(x => x.DocumentClass.Equals(schedule.DocumentClass)).Select(x => x.DocumentID).ToArray();
                            documents[schedule.DocumentClass] = plugin.LoadEntities(ids);
                        }
                        
                        // Matched by ID because LoadEntities omits records that were not found.
                        Entity answer = documents[schedule.DocumentClass].FirstOrDefault(x => x.ID.Equals(schedule.DocumentID));

                        if (answer != null)
                        {
                            Logger.Send(LogType.Information, ClientFactory.UserID, $"- {answer} - {schedule.Title}");
                            // Caught per schedule so one failing schedule does not stop the rest
                            // of the pass.
                            try
                            {
                                if (!plugin.Execute(schedule, answer))
                                {
                                    Logger.Send(LogType.Information, ClientFactory.UserID, "  * Schedule not yet due");
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Send(LogType.Information, ClientFactory.UserID, "  * Exception while processing schedule: " + e.Message + "\n" + String.Join("\n", e.StackTrace));
                            }
                        }
                        else
                        {
                            Logger.Send(LogType.Information, ClientFactory.UserID, $"- {schedule.Title}: cannot find linked entity({schedule.DocumentClass})");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Send(LogType.Information, ClientFactory.UserID, e.Message + "\r\n" + e.StackTrace);
            }
            // Forces a full collection, waits for pending finalizers, then collects again so
            // finalized objects are reclaimed before the next pass.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            // Re-enabled even after an exception, because all exceptions in the pass are caught
            // above.
            timer.Enabled = true;
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread rather than the thread that called Start.
        /// </summary>
        private void CheckSchedules(object source, ElapsedEventArgs e)
        {
            DoCheckSchedules();
        }
    }
}
