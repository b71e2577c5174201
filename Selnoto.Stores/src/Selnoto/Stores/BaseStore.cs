/*
 * Extends the generic entity store with a check that runs before filtering, saving and deleting.
 * That check records the caller's app version for each user and platform in a shared cache, and
 * writes it onto the User record when a mobile or desktop version changes. Saving also clears a
 * problem's notes when they are one blank line, and then passes the saved entity to the shared
 * event utilities. Subclasses get helpers that unlock or restatus the kanban linked to an entity,
 * notify an employee on the current user's behalf, and resolve the current user's employee ID.
 */
using System;
using System.Linq;
using System.Text;
using ObmeLor.Database;
using Selnoto.Classes;
using ObmeLor.Core;

namespace Selnoto.Stores
{
    public class BaseStore<T> : Store<T>
        where T : Entity, new()
    {
        protected override Filter<T> PrepareFilter(Filter<T> filter)
        {
            // The version check runs on reads as well as writes, so any query records which
            // version the caller uses.
            CheckPlatformVersion();
            return base.PrepareFilter(filter);
        }

        protected override void BeforeSave(T entity)
        {
            CheckPlatformVersion();

            if (entity is IProblems problems)
            {
                // A notes array of exactly one null or empty entry counts as no notes. For
                // example, [""] becomes null, while ["", "x"] and [] are left as they are.
                if (problems.Problem.Notes?.Length == 1 && String.IsNullOrEmpty(problems.Problem.Notes[0]))
                {
                    problems.Problem.Notes = null;
                }
            }

            base.BeforeSave(entity);
        }

        protected override void AfterSave(T entity)
        {
            base.AfterSave(entity);

            // This runs only after the base save has finished, so event handlers get the entity as
            // the base store left it.
            PRS.Shared.Events.EventUtils.AfterSave(this, entity);
        }

        protected override void BeforeDelete(T entity)
        {
            CheckPlatformVersion();

            base.BeforeDelete(entity);
        }

        /// <summary>
        /// The cache keyed by user and platform means the User record is loaded only when a caller
        /// reports a version different from the cached one.
        /// </summary>
        private void CheckPlatformVersion()
        {
            // Without a user or a reported version there is nothing to record, so the check does
            // nothing.
            if (String.IsNullOrEmpty(UserID) || String.IsNullOrEmpty(Version))
                return;

            var candidate = PlatformCache.Platforms.FirstOrDefault(x => x.UserID.Equals(UserID) && x.Platform.Equals(Platform));
            if(candidate == null)
            {
                // A new cache entry starts with the version "???", so the first call for that user
                // and platform normally goes on to the User comparison below.
                candidate = new UserPlatform()
                {
                    UserID = UserID,
                    Platform = Platform,
                    Version = "???"
                };
                PlatformCache.Platforms.Add(candidate);
            }
            if(! candidate.Version.Equals(Version))
            {
                // The cache is updated before the User lookup, so if no User row exists, later
                // calls with the same version skip the lookup.
                candidate.Version = Version;
                // Only mobile and desktop versions are stored on the User record; other platforms
                // are tracked in the cache alone.
                if (Platform == Platform.Mobile || Platform == Platform.Desktop)
                {
                    var u = Provider.Load<User>(Filter<User>.Where(x => x.UserID).IsEqualTo(UserID)).FirstOrDefault();
                    if (u != null)
                    {
                        String oldVersion;
                        switch (Platform)
                        {
                            case Platform.Mobile:
                                oldVersion = u.Platform.MobileVersion;
                                break;
                            case Platform.Desktop:
                                oldVersion = u.Platform.DesktopVersion;
                                break;
                            default:
                                // The guard above makes this case unreachable, but it keeps
                                // oldVersion definitely assigned.
                                oldVersion = "";
                                break;
                        }
                        if (!Version.Equals(oldVersion))
                        {
                            switch (Platform)
                            {
                                case Platform.Mobile:
                                    u.Platform.MobileVersion = Version;
                                    break;
                                case Platform.Desktop:
                                    u.Platform.DesktopVersion = Version;
                                    break;
                            }
                            // The save happens only when the stored version differs, so a cache
                            // entry rebuilt with "???" does not cause a write for an unchanged
                            // version.
                            Provider.Save(u);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Unlink tracking Kanban boards if the entity is deleted without marking the Kanban complete
        /// </summary>
        protected void UnlinkTrackingKanban<TEntityKanban, TEntity, TEntityLink>(TEntity entity)
            where TEntityKanban : EntityKanban<TEntity, TEntityLink>, new()
            where TEntity : Entity
            where TEntityLink : IEntityLink<TEntity>, new()
        {
            // Only locked kanbans linked to this entity's ID are fetched, with just the columns
            // needed to rebuild and save them.
            var table = Provider.Query<TEntityKanban>(
                Filter<TEntityKanban>.Where(x => x.Entity.ID)
                    .IsEqualTo(entity.ID)
                    .And(x => x.Kanban.Locked).IsEqualTo(true),
                Columns.Required<TEntityKanban>()
                    .Add(x => x.Entity.ID)
                    .Add(x => x.Kanban.ID)
                    .Add(x => x.Kanban.Locked));
            if (!table.Rows.Any())
            {
                return;
            }
            // Only the first matching row is unlocked; any other locked links stay as they are.
            var row = table.Rows.First();
            
            var kanban = row
                .ToObject<PickingListKanban, KanbanLink, Kanban>(x => x.Kanban);
            // The lock is cleared and saved through the provider directly, not through the Kanban
            // sub-store that UpdateTrackingKanban uses.
            kanban.Locked = false;
            Provider.Save(kanban);
        }
        
        /// <summary>
        /// Use this method to update tracking Kanban boards when an entity is saved without modifying the Kanban
        /// </summary>
        protected void UpdateTrackingKanban<TEntityKanban, TEntity, TEntityLink>(TEntity entity, Func<TEntity, KanbanStatus> status)
            where TEntityKanban : EntityKanban<TEntity, TEntityLink>, new()
            where TEntity : Entity
            where TEntityLink : IEntityLink<TEntity>, new()
        {
            // Lock state is not filtered here, and the extra kanban columns are loaded so that the
            // rebuilt object carries its existing values when saved.
            var table = Provider.Query<TEntityKanban>(
                Filter<TEntityKanban>.Where(x => x.Entity.ID)
                    .IsEqualTo(entity.ID),
                Columns.Required<TEntityKanban>()
                    .Add(x => x.Entity.ID)
                    .Add(x => x.Kanban.ID)
                    .Add(x => x.Kanban.Status)
                    .Add(x => x.Kanban.Closed)
                    .Add(x => x.Kanban.Completed)
                    .Add(x => x.Kanban.Employee.ID)
                    .Add(x => x.Kanban.Notes)
                    .Add(x => x.Kanban.DueDate)
                    .Add(x => x.Kanban.Title)
                    .Add(x => x.Kanban.Summary));
            if (!table.Rows.Any())
            {
                return;
            }

            var row = table.Rows.First();

            var oldstatus = row.Get<TEntityKanban, KanbanStatus>(c => c.Kanban.Status);
            var newstatus = status(entity);
            // Nothing is written when the caller's status function returns the status already
            // stored.
            if (!Equals(newstatus, oldstatus))
            {
                var kanban = row
                    .ToObject<PickingListKanban, KanbanLink, Kanban>(x => x.Kanban);
                kanban.Status = newstatus;
                // The existing notes are copied into a list so a timestamped line in local time
                // can be appended before the kanban is saved.
                var notes = kanban.Notes.ToList();
                notes.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {UserID}: Task Status updated by Requisition Progress");
                kanban.Notes = notes.ToArray();
                // The kanban is marked locked after an automatic status change;
                // UnlinkTrackingKanban looks for this flag.
                kanban.Locked = true;
                // Saving through the Kanban sub-store applies that store's own hooks and records
                // the audit message.
                FindSubStore<Kanban>().Save(kanban, "Updated due to Requisition Status Change");
            }
        }

        /// <summary>
        /// Notification is sent only when the filter accepts the entity.
        /// </summary>
        protected void NotifyEmployee<TEntity>(TEntity entity, Func<TEntity, Guid> employeeid, Func<TEntity, bool> filter,
            Func<TEntity, string> title, Func<TEntity, string> body)
            where TEntity : Entity
        {
            if (!filter(entity))
            {
                return;
            }
            
            // One query fetches both the target employee (by ID) and the employee linked to the
            // current user (by User ID).
            var people = Provider.Query<Employee>(Filter<Employee>
                        .Where(x => x.ID)
                        .IsEqualTo(employeeid(entity))
                        .Or(x => x.User.ID)
                        .IsEqualTo(UserGuid), Columns.None<Employee>()
                        .Add(x => x.ID)
                        .Add(x => x.User.ID)
                        .Add(x => x.Name))
                    .Rows
                    .Select(r => new
                    {
                        ID = r.Get<Employee, Guid>(c => c.ID),
                        User = r.Get<Employee, Guid>(c => c.User.ID),
                        Name = r.Get<Employee, string>(c => c.Name)
                    });
            // The receiver is matched by employee ID and the sender by user ID; they can be the
            // same row.
            var receiver = people.FirstOrDefault(x => Equals(x.ID, employeeid(entity)));
            var sender = people.FirstOrDefault(x => Equals(x.User, UserGuid));
            // Without both a receiver and a sender, no notification is created.
            if (receiver == null || sender == null)
            {
                return;
            }
            
            //Don't inform the current user that the notification was sent:
            if (receiver.User == UserGuid)
            {
                return;
            }

            var notification = new Selnoto.Classes.Notification();
            notification.Employee.ID = receiver.ID;
            notification.Sender.ID = sender.ID;
            notification.Title = title(entity);
            var descr = new StringBuilder();
            // The greeting uses the first space-separated word of the name; a name "A B" gives
            // "Dear A,".
            descr.AppendLine($"Dear {receiver.Name.Split(' ').First()},\n");
            descr.Append(body(entity));
            if (sender != null)
            {
                descr.AppendLine($"\n\nRegards,\n{sender.Name.Split(' ').First()}.");
            }

            notification.Description = descr.ToString();
            // The entity type name and ID let the notification point back to the record that
            // raised it.
            notification.EntityType = CoreUtils.EntityName(typeof(TEntity));
            notification.EntityID = entity.ID;
            
            FindSubStore<Selnoto.Classes.Notification>().Save(notification, "");
        }

        /// <summary>
        /// Returns the ID of the first employee linked to the current user, or Guid.Empty when
        /// there is none.
        /// </summary>
        protected Guid GetEmployeeIDFromUserGuid()
        {
            return Provider.Query<Employee>(Filter<Employee>.Where(x => x.User.ID).IsEqualTo(UserGuid),
                    Columns.None<Employee>().Add(x => x.ID))
                .Rows
                .FirstOrDefault()
                ?.Get<Employee, Guid>(x => x.ID, true) ?? Guid.Empty;
        }
    }
}
