/*
 * Keeps an in-memory list of KanbanSubscriber rows for a set of kanbans and writes role changes
 * back. The constructor loads existing rows through the abstract DoQuery. The EnsureManager,
 * EnsureAssignee and EnsureObserver calls then set role flags on entries, creating any entry that
 * is missing. Save splits the list: entries that still hold a role and are new or changed go to
 * DoSave, and entries with no role go to DoDelete. ClientKanbanSubscriberSet supplies the three
 * storage operations through Client<KanbanSubscriber>.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public abstract class BaseKanbanSubscriberSet
    {
        /// <summary>
        /// These are storage hooks for subclasses. DoQuery is called from the base constructor, so
        /// an override runs before the derived constructor body and must not depend on fields that
        /// body sets.
        /// </summary>
        protected abstract CoreTable DoQuery(Filter<KanbanSubscriber> filter, Columns<KanbanSubscriber> columns);
        protected abstract void DoSave(IEnumerable<KanbanSubscriber> updates);
        protected abstract void DoDelete(KanbanSubscriber[] deletes);
        
        /// <summary>
        /// Every method works on this list. Outside the constructor, entries are only ever added.
        /// An entry whose roles are all cleared stays here until Save passes it to DoDelete.
        /// </summary>
        private readonly List<KanbanSubscriber> _subscribers = new List<KanbanSubscriber>();

        protected BaseKanbanSubscriberSet(IEnumerable<Guid> kanbanids)
        {
            _subscribers.Clear();

            // Only the key columns and the three role flags are loaded. The kanban ids are turned
            // into an array with AsArray for the InList filter.
            var table = DoQuery(FilterBuilder.InList<KanbanSubscriber, Guid>(Filter<KanbanSubscriber>.Where(x => x.Kanban.ID), kanbanids.AsArray()),
                Columns.None<KanbanSubscriber>()
                    .Add(x => x.ID)
                    .Add(x => x.Kanban.ID)
                    .Add(x => x.Employee.ID)
                    .Add(x => x.Assignee)
                    .Add(x => x.Manager)
                    .Add(x => x.Observer)
                );
            // An empty result adds nothing, so the set starts empty and each Ensure call then
            // creates a new entry.
            if (table.Rows.Any())
            {
                _subscribers.AddRange(table.ToObjects<KanbanSubscriber>());
            }
        }

        /// <summary>
        /// Save and delete run as two tasks over the same list at the same time. With wait false,
        /// the method returns at once without waiting for either task.
        /// </summary>
        public void Save(bool wait = true)
        {
            var savetask = Task.Run(() =>
            {
                // An entry is saved if it holds at least one role and either reports changes or
                // still has an empty ID, as entries created by EnsureSubscriber do.
                var data = _subscribers
                    .Where(x => (x.Manager || x.Assignee || x.Observer)
                                && (x.IsChanged() || Equals(x.ID, Guid.Empty)))
                    .ToArray();

                if (data.Any())
                {
                    DoSave(data);
                }
            });

            var deletetask = Task.Run(() =>
            {
                // Entries with no role left are deleted. This group and the saved group cannot
                // overlap, because one requires at least one role and the other requires none.
                var data = _subscribers
                    .Where(x => (!x.Manager && !x.Assignee && !x.Observer))
                    .ToArray();

                if (data.Any())
                {
                    DoDelete(data);
                }
            });

            if (wait)
            {
                Task.WaitAll(new[] { savetask, deletetask });
            }
        }

        /// <summary>
        /// Looks up the entry for a kanban and employee pair. A new entry keeps an empty ID, which
        /// is what makes Save treat it as unsaved.
        /// </summary>
        private KanbanSubscriber EnsureSubscriber(Guid kanbanid, Guid employeeid)
        {
            var sub = _subscribers.FirstOrDefault(x => Equals(x.Kanban.ID, kanbanid) && Equals(x.Employee.ID, employeeid));
            if (sub == null)
            {
                sub = new KanbanSubscriber();
                sub.Kanban.ID = kanbanid;
                sub.Employee.ID = employeeid;
                _subscribers.Add(sub);
            }

            return sub;
        }
        
        /// <summary>
        /// Makes the employee the only manager of the kanban among the loaded entries. Example:
        /// kanban K has employee A as manager. EnsureManager(K, B) adds an entry for B, clears
        /// A.Manager and sets B.Manager, so Save stores B and, if A holds no other role, deletes A.
        /// An empty employee id is ignored.
        /// </summary>
        public void EnsureManager(Guid kanbanid, Guid employeeid)
        {
            if (employeeid == Guid.Empty) return;

            var sub = EnsureSubscriber(kanbanid, employeeid);
            foreach (var other in _subscribers.Where(x => Equals(x.Kanban.ID, kanbanid)).ToArray())
            {
                if (other != sub)
                {
                    other.Manager = false;
                }
            }

            sub.Manager = true;
        }

        /// <summary>
        /// Follows the same rule as EnsureManager for the assignee role: afterwards only one entry
        /// per kanban keeps Assignee set.
        /// </summary>
        public void EnsureAssignee(Guid kanbanid, Guid employeeid)
        {
            if (employeeid == Guid.Empty) return;

            var sub = EnsureSubscriber(kanbanid, employeeid);
            foreach (var other in _subscribers.Where(x => Equals(x.Kanban.ID, kanbanid)).ToArray())
            {
                if (other != sub)
                {
                    other.Assignee = false;
                }
            }

            sub.Assignee = true;
        }

        /// <summary>
        /// Sets the observer role for the kanban and employee pair. An empty employee id is
        /// ignored.
        /// </summary>
        public void EnsureObserver(Guid kanbanid, Guid employeeid)
        {
            if (employeeid == Guid.Empty) return;

            var sub = EnsureSubscriber(kanbanid, employeeid);
            foreach (var other in _subscribers.Where(x => Equals(x.Kanban.ID, kanbanid) && Equals(x.Employee.ID, employeeid))
                         .ToArray())
            {
                if (other != sub)
                {
                    other.Observer = false;
                }
            }

            sub.Observer = true;
        }
    }

    public class ClientKanbanSubscriberSet : BaseKanbanSubscriberSet
    {
        /// <summary>
        /// All loading happens in the base constructor, through the DoQuery override below.
        /// </summary>
        public ClientKanbanSubscriberSet(IEnumerable<Guid> kanbanids) : base(kanbanids)
        {
        }

        /// <summary>
        /// Each storage operation creates its own Client&lt;KanbanSubscriber&gt; for that call.
        /// </summary>
        protected override void DoSave(IEnumerable<KanbanSubscriber> updates)
        {
            new Client<KanbanSubscriber>().Save(updates);
        }

        protected override void DoDelete(KanbanSubscriber[] deletes)
        {
            new Client<KanbanSubscriber>().Delete(deletes, "");
        }

        protected override CoreTable DoQuery(Filter<KanbanSubscriber> filter, Columns<KanbanSubscriber> columns)
        {
            return new Client<KanbanSubscriber>().Query(filter, columns);
        }
    }
    
}
