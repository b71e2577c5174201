/*
 * After a schedule action is saved with a newly set completion date, moves its schedule's due date
 * forward when that schedule rolls over.
 */
namespace Selnoto.Stores
{
    using Classes;

    using ObmeLor.Core;

    using System;
    using System.Linq;
    using System.Linq.Expressions;

    public class ScheduleActionStore<T> : BaseStore<T> where T : Entity, IScheduleAction, new()
    {
        public ScheduleActionStore() : base()
        {
        }

        protected override void AfterSave(T entity)
        {
            base.AfterSave(entity);

            // Only a save that changed Completed to a non-empty value goes further; clearing it or
            // saving other fields stops here.
            if (!entity.HasOriginalValue(x => x.Completed))
            {
                return;
            }

            if (entity.Completed.IsEmpty())
            {
                return;
            }


            var id = entity.Schedule.ID;
            // If the saved entity carries no Schedule.ID, the stored row is queried for it; if the
            // ID is still empty, nothing happens.
            if (id == Guid.Empty)
            {
                id = Provider.Query<T>(Filter<T>.Where(x=> x.ID).IsEqualTo(entity.ID), Columns.None<T>().Add(x => x.Schedule.ID)).Rows.FirstOrDefault()?
                    .Get<T, Guid>(x => x.Schedule.ID) ?? Guid.Empty;
            }

            if (id == Guid.Empty)
            {
                return;
            }

            var store = FindSubStore<Schedule>();
            var schedule = store
                .Query(Filter<Schedule>.Where(x => x.ID).IsEqualTo(id), null)
                .ToObjects<Schedule>()
                .FirstOrDefault();
            // Only a schedule whose Rollover is ScheduleRollover.Rollover gets a new DueDate,
            // computed from the completion date; a schedule that cannot be found is skipped.
            if (schedule is { Rollover: ScheduleRollover.Rollover })
            {
                schedule.DueDate = schedule.GetNextDate(entity.Completed);
                store.Save(schedule, "Updated by Task AfterSave()");
            }
        }
    }
}
