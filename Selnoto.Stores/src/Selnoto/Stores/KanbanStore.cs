/*
 * Saves Kanban tasks and runs the side effects around each save. Before saving, it clears Closed
 * when there is no Completed value. It also checks that the assigned employee holds every
 * unexpired qualification the task type requires, and throws if not. After saving, it closes open
 * notifications once a task is completed, notifies subscribers of changes, rebuilds form instances
 * when the type changes and updates assignee and manager subscriptions. Most steps detect what
 * changed through HasOriginalValue, so they depend on original values still being present when
 * AfterSave runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Selnoto.Classes;
using ObmeLor.Core;

namespace Selnoto.Stores
{
    internal class KanbanStore : ScheduleActionStore<Kanban>
    {
        private void CheckNotifications(Kanban entity)
        {
            // if the Completed timestamp has just been set (ie, was empty, now isn't)
            // close out all notifications related to this entity
            if (entity.HasOriginalValue(x => x.Completed) && !CoreUtils.IsEmpty(entity.Completed))
            {
                // Only the ID column is loaded, because Closed is the only field set before the
                // notifications are saved back.
                var notifications = Provider.Query<Notification>(
                    Filter<Notification>
                        .Where(x => x.EntityType).IsEqualTo(CoreUtils.EntityName(typeof(Kanban)))
                        .And(x => x.EntityID).IsEqualTo(entity.ID)
                        .And(x => x.Closed).IsEqualTo(DateTime.MinValue),
                    Columns.None<Notification>()
                        .Add(x => x.ID)
                ).ToArray<Notification>();
                
                foreach (var notification in notifications)
                {
                    // Each notification is stamped with the task's completion time rather than the
                    // current time.
                    notification.Closed = entity.Completed;
                }

                // This skips the save when no open notifications exist.
                if (notifications.Any())
                {
                    FindSubStore<Notification>().Save(notifications, "");
                }
            }
        }

        /// <summary>Notifies the task's subscribers, or the assigned employee if the task has no subscribers</summary>
        private void NotifyUsers(Kanban entity)
        {
            // The due date is formatted as a two-digit day, an abbreviated month and a two-digit
            // year.
            string title = $"Updated Task: {entity.Title} (Due: {entity.DueDate:dd MMM yy})";

            var subscribers = Provider.Query<KanbanSubscriber>(
                Filter<KanbanSubscriber>.Where(x => x.Kanban.ID).IsEqualTo(entity.ID),
                Columns.None<KanbanSubscriber>()
                    .Add(x => x.Employee.ID)
                    .Add(x => x.Employee.User.ID)
            );
            // The sender is the employee whose user is the current user, if that employee is among
            // the subscribers. Otherwise Guid.Empty is used.
            Guid senderGuid = subscribers.Rows.FirstOrDefault(r => r.Get<KanbanSubscriber, Guid>(c => c.Employee.User.ID) == UserGuid)?.Get<KanbanSubscriber, Guid>(c => c.Employee.ID) ?? Guid.Empty;

            List<Notification> notifications = new List<Notification>();

            foreach (var sub in subscribers.Rows)
            {
                // The current user is left out so that they are not notified of their own change.
                if (sub.Get<KanbanSubscriber, Guid>(c => c.Employee.User.ID) != UserGuid)
                {
                    Notification notification = new Notification();
                    notification.Employee.ID = sub.Get<KanbanSubscriber, Guid>(c => c.Employee.ID);
                    notification.Sender.ID = senderGuid;
                    notification.Title = title;
                    notification.EntityType = CoreUtils.EntityName(typeof(Kanban));
                    notification.EntityID = entity.ID;
                    notification.Description = BuildDescription(entity);
                    notifications.Add(notification);
                }
            }

            // This fallback runs only when the task has no subscribers at all. If the only
            // subscriber is the current user, no notification is sent.
            if (subscribers.Rows.Count == 0)
            {
                
                var userGuid = Provider.Query<Employee>(
                        Filter<Employee>.Where(x => x.ID).IsEqualTo(entity.Employee.ID),
                        Columns.None<Employee>()
                            .Add(x => x.User.ID)
                    ).Rows.FirstOrDefault()?
                    .Get<Employee, Guid>(x => x.User.ID)
                ;
                // userGuid is null when no Employee row matches. In that case, or when the
                // assignee is another user, the assignee is notified and the task's manager is
                // named as sender.
                if (userGuid is null || userGuid != UserGuid)
                {
                    Notification employeeNotification = new Notification();
                    employeeNotification.Employee.ID = entity.Employee.ID;
                    employeeNotification.Sender.ID = entity.Manager.ID;
                    employeeNotification.Title = title;
                    employeeNotification.EntityType = CoreUtils.EntityName(typeof(Kanban));
                    employeeNotification.EntityID = entity.ID;
                    employeeNotification.Description = BuildDescription(entity);
                    notifications.Add(employeeNotification);
                }
            }

            if (notifications.Any())
            {
                FindSubStore<Notification>().Save(notifications, "");
            }
        }

        private string BuildDescription(Kanban entity)
        {

            // The notes are joined with CRLF and split on the separator line, and the last segment
            // is kept. For example, notes "a", separator, "b" join to "a\r\n<separator>\r\nb",
            // which splits into "a\r\n" and "b", so "b" is kept.
            string note = string.Join("\r\n", entity.Notes ?? Array.Empty<string>()).Split(new[] { "===================================\r\n" }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();

            // If there is no latest note, the summary is used instead, and failing that an empty
            // string, so the Replace below never gets null.
            if (string.IsNullOrEmpty(note))
            {
                note = entity.Summary;
            }
            if(string.IsNullOrEmpty(note))
            {
                note = "";
            }
                
                // CR becomes LF first, so "\r\n" turns into "\n\n". The backreference then
                // collapses any run of the same space or newline to one. For example, "a
                // \r\n\r\nb" becomes "a \nb".
                note = Regex.Replace(note.Replace("\r", "\n"), $@"( |\r?\n|\r|\n)\1+", "$1");

            StringBuilder descriptionBuilder = new StringBuilder();

            // The "assigned" wording is used when the employee ID changed in this save. Otherwise
            // the generic "changed" wording is used.
            if (entity.Employee.HasOriginalValue(x => x.ID))
            {
                descriptionBuilder.AppendLine("The above task has been assigned to you. Please check the relevant details, and action as required.");
            }
            else
            {
                descriptionBuilder.AppendLine("The above task has been changed.  Please check the relevant details, and action as required.");
            }
            if (entity.HasOriginalValue(x => x.Status))
            {
                descriptionBuilder.AppendLine();
                descriptionBuilder.AppendLine($"- The task has progressed from {entity.GetOriginalValue(x => x.Status)} to {entity.Status}.");
            }
            if (entity.HasOriginalValue(x => x.DueDate))
            {
                // A due date change is reported only when a previous date existed, so setting the
                // first due date is not listed. The old value is printed straight from
                // OriginalValueList.
                if (entity.GetOriginalValue(x => x.DueDate) != DateTime.MinValue)
                {
                    descriptionBuilder.AppendLine();
                    descriptionBuilder.AppendLine($"- The due date for the task has been changed from {entity.OriginalValueList["DueDate"]} to {entity.DueDate}.");
                }
            }
            if(entity.HasOriginalValue(x => x.Notes))
            {
                // The note block is added only when the Notes list has more than one entry. Each
                // line of the latest note is indented by four spaces.
                if(entity.Notes?.Count() > 1)
                {
                    descriptionBuilder.AppendLine($"- The notes for the task have been updated as follows:");
                    foreach (string line in note.Split('\n'))
                    {
                        descriptionBuilder.AppendLine("    " + line);
                    }
                }
            }
            return descriptionBuilder.ToString();
        }

        private void CheckNotificationRequired(Kanban entity)
        {
            // Any change to assignee, notes, status, summary or due date triggers one
            // notification. The return stops a newly created task from being notified a second
            // time below.
            if (entity.Employee.HasOriginalValue(x => x.ID) ||
                entity.HasOriginalValue(x => x.Notes) ||
                entity.HasOriginalValue(x => x.Status) ||
                entity.HasOriginalValue(x => x.Summary) ||
                entity.HasOriginalValue(x => x.DueDate))
            {
                NotifyUsers(entity);
                return;
            }

            if (entity.ID != Guid.Empty)
            {
                // If the ID has an original value that is empty, the entity has just been created, so notify the users
                if (entity.HasOriginalValue(x => x.ID) && entity.GetOriginalValue(x => x.ID) == Guid.Empty)
                {
                    NotifyUsers(entity);
                }
            }
        }

        protected override void BeforeSave(Kanban entity)
        {
            // The base store's checks run before the Kanban-specific ones.
            base.BeforeSave(entity);

            // A task with no completion time cannot keep a Closed value. This means reopening a
            // task also clears Closed.
            if (CoreUtils.IsEmpty(entity.Completed))
            {
                entity.Closed = DateTime.MinValue;
            }

            // if the Employee or the KanbanType in the object have changed, and both are not empty, check whether the employee still holds all the qualifications required for the task type
            
            CheckQualification(entity);
        }
        
        private void CheckQualification(Kanban entity)
        {
            // don't run the check if updating and neither employee nor type have changed
            bool inserting = entity.ID == Guid.Empty;
            bool employee = entity.Employee.HasOriginalValue(c => c.ID);
            bool type = entity.Type.HasOriginalValue(c => c.ID);

            if (!inserting && !employee && !type)
                return;

            // don't run the check if either the Employee or KanbanType are empty
            if (entity.Employee.ID == Guid.Empty || entity.Type.ID == Guid.Empty)
                return;

            // These are the qualifications the task type requires. A type with none skips the
            // employee lookup entirely.
            var qualifications = Provider.Query<KanbanTypeQualification>(
                Filter<KanbanTypeQualification>.Where(c => c.Type.ID).IsEqualTo(entity.Type.ID),
                Columns.None<KanbanTypeQualification>()
                    .Add(x => x.Qualification.ID)
                    .Add(x => x.Qualification.Description)
            ).ToObjects<KanbanTypeQualification>().ToArray();
            
            if(qualifications.Length == 0)
                return; // no need to run any checks

            // get qualification where the employee holds it
            var held = Provider.Query<EmployeeQualification>(
                Filter<EmployeeQualification>.Where(c => c.Employee.ID).IsEqualTo(entity.Employee.ID)
                    .And(c => c.Qualification.ID).InList(qualifications.Select(x => x.Qualification.ID).ToArray())
                    .And(c => c.Expiry).IsGreaterThanOrEqualTo(DateTime.Today),
                Columns.None<EmployeeQualification>()
                    .Add(x => x.Qualification.ID)
            ).ExtractValues<EmployeeQualification, Guid>(c => c.Qualification.ID).ToHashSet();
            
            
            // compare the two, and if some don't match - report an error
            var missing = qualifications.Where(x => !held.Contains(x.Qualification.ID))
                .Select(x => x.Qualification.Description).Distinct()
                .ToArray();

            // Missing qualifications are listed once each by description. For example, if the type
            // needs A and B and the employee holds only an unexpired A, the message lists B. The
            // exception propagates out of BeforeSave.
            if (missing.Length > 0)
            {
                throw new Exception("This employee does not hold the qualification(s) required for this task type: " +
                                    string.Join(", ", missing) + ".");
            }
        }

        private void CheckKanbanTypeForms(Kanban kanban)
        {

          
            // Forms are reconciled only when the task's type ID changed in this save.
            if (!kanban.Type.HasOriginalValue(x => x.ID))
            {
                return;
            }

            // A null column set is passed, and every existing form instance of this task is
            // loaded.
            KanbanForm[] Initforms = Provider.Query<KanbanForm>(
                Filter<KanbanForm>
                    .Where(x => x.Parent.ID)
                    .IsEqualTo(kanban.ID),
                null
            ).Rows.Select(x => x.ToObject<KanbanForm>()).ToArray();


            // A form counts as unused when it has no data, or data that deserializes to an empty
            // dictionary, and it has never been started. Only these forms are deleted.
            var forms = Initforms.Where(x => (string.IsNullOrWhiteSpace(x.FormData) || Serialization.Deserialize<Dictionary<string, object>>(x.FormData,false).IsNullOrEmpty()) && CoreUtils.IsEmpty(x.FormStarted)).ToArray();
            

            Provider.Delete<KanbanForm>(forms,UserID);

            

            var typeForms = Provider.Query<KanbanTypeForm>(
                Filter<KanbanTypeForm>
                    .Where(x => x.Type.ID).IsEqualTo(kanban.Type.ID)
                    .And(x => x.Form.AppliesTo).IsEqualTo("Kanban"),
                null
            );

            List<KanbanForm> toSave = new List<KanbanForm>();
            
            foreach (var row in typeForms.Rows)
            {
                var formID = row.Get<KanbanTypeForm, Guid>(x => x.Form.ID);

                // A new instance is skipped when the task already has one for this form that was
                // kept. A form just deleted as unused is recreated for the new type. Kept forms
                // with data remain even if the new type does not list them.
                if (Initforms.Any(x => x.Form.ID == formID) && forms.All(x => x.Form.ID != formID))
                {
                    continue;
                }

                // Each new KanbanForm links the type's form to this task by ID only.
                KanbanForm kanbanForm = new KanbanForm();
                kanbanForm.Form.ID = formID;
                kanbanForm.Parent.ID = kanban.ID;
                toSave.Add(kanbanForm);
            }
            Provider.Save(toSave);
        }

        
        protected override void AfterSave(Kanban entity)
        {
            base.AfterSave(entity);
            // Completion handling runs first. Notifications, forms and subscribers are then
            // processed in this order against the same saved entity.
            CheckNotifications(entity);
            CheckNotificationRequired(entity);
            CheckKanbanTypeForms(entity);
            CheckSubscribers(entity);
        }

        private void CheckSubscribers(Kanban entity)
        {
            // Subscriptions are touched only when the employee or the manager ID changed in this
            // save.
            bool employee = entity.HasOriginalValue(x => x.Employee.ID);
            bool manager = entity.HasOriginalValue(x => x.Manager.ID);
                

            if (employee || manager)
            {
                // The subscriber set is scoped to this task's ID and shares the store's provider.
                var subscriberStore = new ServerKanbanSubscriberSet(new EqualsWrapper<Guid>(entity.ID), Provider);

                if (employee)
                {
                    // The current assignee is recorded as a subscriber of the task.
                    subscriberStore.EnsureAssignee(entity.ID, entity.Employee.ID);
                }

                if (manager)
                {
                    // The current manager is recorded as a subscriber of the task.
                    subscriberStore.EnsureManager(entity.ID, entity.Manager.ID);
                }
                
                // The assignee and manager changes are saved together in one call after both have
                // been applied.
                subscriberStore.Save(true);
            }
        }
    }
}
