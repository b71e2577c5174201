/*
 * Adds no Customer-specific behaviour, so customer schedules produce tasks and jobs using only the
 * generic SchedulePlugin field mapping and report copying.
 */
using Selnoto.Classes;
using ObmeLor.Clients;

namespace Selnoto.TaskScheduler.Shared
{
    public class CustomerSchedulePlugin : SchedulePlugin<Customer>
    {
        public override void LoadJob(Job job, Schedule schedule, Customer entity)
        {
            base.LoadJob(job, schedule, entity);
        }

        public override void LoadKanban(Kanban kanban, Schedule schedule, Customer entity)
        {
            base.LoadKanban(kanban, schedule, entity);
        }
    }
}
