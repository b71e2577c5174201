/*
 * Contract for plugins that load entities by ID and run schedules.
 */
using Selnoto.Classes;

using ObmeLor.Core;

namespace Selnoto.TaskScheduler.Shared;

public interface ISchedulePlugin
{
    Entity[] LoadEntities(Guid[] ids);
    bool Execute(Schedule schedule, Entity entity);
}
