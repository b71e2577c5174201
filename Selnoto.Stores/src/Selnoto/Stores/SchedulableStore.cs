/*
 * Base store for schedulable documents that removes a document's schedules before the document
 * itself is deleted.
 */
namespace Selnoto.Stores
{
    using Classes;

    using ObmeLor.Core;
    using ObmeLor.Database;

    using System;
    using System.Linq;

    public class SchedulableStore<T> : BaseStore<T> where T : Entity, ISchedulable, new()
    {
        public Type DocumentType => typeof(T);

        private Schedule[] GetSchedules(Guid ID)
        {
            // Schedules are matched on the entity name of T together with the document ID, and
            // only their IDs are fetched.
            return FindSubStore<Schedule>().Query(Filter<Schedule>.Where(x => x.DocumentClass).IsEqualTo(DocumentType.EntityName()).And(x => x.DocumentID).IsEqualTo(ID), Columns.None<Schedule>().Add(x => x.ID))
                .ToArray<Schedule>();
        }

        protected override void BeforeDelete(T entity)
        {
            // Each schedule is deleted separately through the Schedule sub-store, and
            // base.BeforeDelete runs afterwards.
            foreach (var schedule in GetSchedules(entity.ID))
            {
                FindSubStore<Schedule>().Delete(schedule, "Updated from Master Record");
            }
            base.BeforeDelete(entity);
        }
    }
}
