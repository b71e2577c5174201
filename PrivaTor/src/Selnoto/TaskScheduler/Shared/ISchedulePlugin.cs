/*
 * Contract for a schedule plugin that loads entities by ID and runs a schedule against one entity.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Core;

namespace Selnoto.TaskScheduler.Shared
{
    public interface ISchedulePlugin
    {
        Entity[] LoadEntities(Guid[] ids);

        bool Execute(Schedule schedule, Entity entity);
    }
}
