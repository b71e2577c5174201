/*
 * Adds no Employee-specific behaviour, so employee schedules produce tasks and jobs filled in by
 * the generic SchedulePlugin mapping alone, without extra fields set here.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace Selnoto.TaskScheduler.Shared
{
    public class EmployeeSchedulePlugin : SchedulePlugin<Employee>
    {
        public override void LoadJob(Job job, Schedule schedule, Employee entity)
        {
            base.LoadJob(job, schedule, entity);
        }

        public override void LoadKanban(Kanban kanban, Schedule schedule, Employee entity)
        {
            base.LoadKanban(kanban, schedule, entity);
        }
    }
}
