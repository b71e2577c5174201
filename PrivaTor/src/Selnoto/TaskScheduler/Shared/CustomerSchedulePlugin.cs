using Selnoto.Classes;
using Selnoto.Clients;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;

namespace Selnoto.TaskScheduler.Shared;

/// <summary>
/// A Schedule Plugin for <see cref="Customer"/>. Currently contains no custom behaviour besides extending the
/// base <see cref="SchedulePlugin"/>
/// </summary>
public class CustomerSchedulePlugin : SchedulePlugin<Customer>
{
    /// <summary>
    /// Loads the <see cref="Job"/>, extending the base behaviour
    /// </summary>
    /// <param name="job">Job to be loaded</param>
    /// <param name="schedule">The <see cref="Schedule"/> associated with this event</param>
    /// <param name="entity">The <see cref="Customer"/> associated with this event</param>
    public override void LoadJob(Job job, Schedule schedule, Customer entity)
    {
        // No customer-specific fields are set; the job is exactly what the base load gives.
        base.LoadJob(job, schedule, entity);
    }

    /// <summary>
    /// Loads the <see cref="Kanban"/>, extending the base behaviour
    /// </summary>
    /// <param name="kanban">Kanban to be loaded</param>
    /// <param name="schedule">The <see cref="Schedule"/> associated with this event</param>
    /// <param name="entity">The <see cref="Customer"/> associated with this event</param>
    public override void LoadKanban(Kanban kanban, Schedule schedule, Customer entity)
    {
        // No customer-specific fields are set; the kanban is exactly what the base load gives.
        base.LoadKanban(kanban, schedule, entity);
    }
}
