using Selnoto.Classes;
using Selnoto.Clients;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;

namespace Selnoto.TaskScheduler.Shared;

/// <summary>
/// A Schedule Plugin for <see cref="Equipment"/>. Currently extends the
/// base <see cref="SchedulePlugin"/> to link the newly-loaded <see cref="Kanban"/>
/// to the <see cref="Equipment"/>
/// </summary>
public class EquipmentSchedulePlugin : SchedulePlugin<Equipment>
{
    /// <summary>
    /// Loads the <see cref="Job"/>, extending the base behaviour
    /// </summary>
    /// <param name="job">Job to be loaded</param>
    /// <param name="schedule">The <see cref="Schedule"/> associated with this event</param>
    /// <param name="entity">The <see cref="Equipment"/> associated with this event</param>
    public override void LoadJob(Job job, Schedule schedule, Equipment entity)
    {
        // No equipment-specific job fields are set; only the kanban gets the equipment link.
        base.LoadJob(job, schedule, entity);
    }

    /// <summary>
    /// Loads the <see cref="Kanban"/>, extending the base behaviour
    /// </summary>
    /// <param name="kanban">Kanban to be loaded</param>
    /// <param name="schedule">The <see cref="Schedule"/> associated with this event</param>
    /// <param name="entity">The <see cref="Equipment"/> associated with this event</param>
    public override void LoadKanban(Kanban kanban, Schedule schedule, Equipment entity)
    {
        base.LoadKanban(kanban, schedule, entity);
        // Set after the base load, so any equipment value the base put there is replaced by this
        // entity's ID.
        kanban.Equipment.ID = entity.ID;
    }
}
