/*
 * Adds one rule to the generic SchedulePlugin for equipment schedules: each created kanban is
 * linked to the scheduled equipment, while jobs use the generic mapping.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace Selnoto.TaskScheduler.Shared
{
    public class EquipmentSchedulePlugin : SchedulePlugin<Equipment>
    {
        public override void LoadJob(Job job, Schedule schedule, Equipment entity)
        {
            base.LoadJob(job, schedule, entity);
        }

        public override void LoadKanban(Kanban kanban, Schedule schedule, Equipment entity)
        {
            base.LoadKanban(kanban, schedule, entity);
            // This runs inside CreateKanban before the kanban is saved, so the equipment link is
            // stored with the task.
            kanban.Equipment.ID = entity.ID;
        }
    }
}
