/*
 * Stores for digital form instances that, after each save, notify subscribed employees when a form
 * is first completed and carry the form's outcome onto its parent record. AfterSave runs the
 * subscription check first and the parent check second. Both checks run only when FormCompleted or
 * FormCancelled has an original value, meaning the field changed in this save. Subscriptions are
 * read into FormSubscriptionCache once and reused after that. Parent updates happen only for form
 * definitions marked Final, and each subclass supplies its own parent rule by overriding
 * UpdateParentStatus.
 */
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selnoto.Classes;
using ObmeLor.Scripting;
using System.Data;
using ObmeLor.Clients;

namespace Selnoto.Stores
{
    public abstract class EntityFormStore<TEntity, TParent, TParentLink> : BaseStore<TEntity> where TEntity : BaseEntityForm<TParent, TParentLink, TEntity>, new()
      where TParent : Entity, new()
      where TParentLink : BaseObject, IEntityLink<TParent>, new()
    {

        /// <summary>
        /// The query uses a null filter, so it loads every employee-and-form subscription pair, and
        /// only when the cache is null. Once the cache is filled, later saves reuse it, so
        /// subscriptions added afterwards are not seen while it stays set.
        /// </summary>
        private void CheckFormSubscriptionCache()
        {
            if (FormSubscriptionCache.Subscriptions == null)
            {
                Logger.Send(LogType.Information, UserID, $"Refreshing Form Subscription Cache");
                FormSubscriptionCache.Subscriptions = Provider.Query<EmployeeFormSubscription>(null, Columns.None<EmployeeFormSubscription>().Add(s => s.Employee.ID, s => s.Form.ID), null).Rows
                    .Select(r => {
                        FormSubscription subscription = new FormSubscription();
                        subscription.EmployeeID = r.Get<EmployeeFormSubscription, Guid>(c => c.Employee.ID);
                        subscription.FormID = r.Get<EmployeeFormSubscription, Guid>(c => c.Form.ID);
                        return subscription;
                    })
                    .ToArray();
            }
        }

        private void CheckFormSubscriptions(TEntity entity)
        {
            if (entity is not null)
            {
                if (entity.HasOriginalValue(x => x.FormCompleted))
                {
                    // Notifications go out only when the completion date moves away from empty
                    // (DateTime.MinValue). Re-saving a completed form, or changing one completion
                    // date to another, sends nothing.
                    if (entity.GetOriginalValue(x => x.FormCompleted) == DateTime.MinValue)
                    {
                        List<Notification> notifications = new List<Notification>();
                        CheckFormSubscriptionCache();
                        Guid formid = entity.Form.ID;
                        string formname = entity.Form.Description;

                        // Holds the user who recorded completion. If that is empty, the current
                        // user is used instead.
                        Guid formStartedBy = entity.FormCompletedBy.ID;
                        if (formStartedBy == Guid.Empty)
                        {
                            formStartedBy = UserGuid;
                        }

                        // Maps the user to an employee row. If no row matches, senderId stays
                        // Guid.Empty and the sender's name falls back to UserID.
                        CoreRow? employee = formStartedBy != Guid.Empty ? Provider.Query<Employee>(Filter<Employee>.Where(x => x.User.ID).IsEqualTo(formStartedBy), Columns.None<Employee>().Add(x => x.ID, x => x.Name)).Rows.FirstOrDefault() : null;
                        Guid senderId = employee?.Get<Employee, Guid>(x => x.ID, true) ?? Guid.Empty;
                        string sender = employee?.Get<Employee, string>(x => x.Name, true) ?? UserID;

                        // Builds one notification per matching subscription row, so duplicate rows
                        // for the same employee produce duplicate notifications.
                        foreach (FormSubscription sub in FormSubscriptionCache.Subscriptions.Where(x => x.FormID == formid).ToArray())
                        {
                            Notification note = new Notification();
                            note.Employee.ID = sub.EmployeeID;
                            note.Sender.ID = senderId;
                            note.Title = "Form Completed: " + formname;
                            note.Description = $"<html><body>{sender} has completed a <u><b>{formname}</b></u> digital form.</body></html>";
                            note.EntityType = CoreUtils.EntityName(entity.GetType());
                            note.EntityID = entity.ID;
                            notifications.Add(note);
                        }
                        // When the form has no subscribers, the notification save is skipped.
                        if (notifications.Any())
                        {
                            FindSubStore<Notification>().Save(notifications, "");
                        }
                    }

                }
            }
        }

        protected override void AfterSave(TEntity entity)
        {
            base.AfterSave(entity);

            CheckFormSubscriptions(entity);
            CheckParentStatus(entity);
        }

        private void CheckParentStatus(TEntity entity)
        {
            // This also runs when a date is cleared, so re-opening or un-cancelling a form still
            // reaches UpdateParentStatus.
            if (entity.HasOriginalValue(x => x.FormCompleted) || entity.HasOriginalValue(x => x.FormCancelled))
            {
                bool isFinal = false;
                TParent? parent = null;

                // The two lookups are independent and each writes only its own local.
                // Parallel.Invoke returns only after both have finished, so isFinal and parent are
                // set before they are read below.
                Parallel.Invoke(
                    () =>
                    {
                        CoreRow? formDefRow = Provider.Query<DigitalForm>(Filter<DigitalForm>.Where(x => x.ID).IsEqualTo(entity.Form.ID), Columns.None<DigitalForm>().Add(x => x.Final)).Rows.FirstOrDefault();
                        isFinal = formDefRow?.Get<DigitalForm, bool>(x => x.Final) ?? false;

                    },
                    () =>
                    {
                        CoreRow? parentRow = Provider.Query<TParent>(Filter<TParent>.Where(x => x.ID).IsEqualTo(entity.ParentID()), LookupFactory.RequiredColumns<TParent>()).Rows.FirstOrDefault();
                        parent = parentRow?.ToObject<TParent>();

                    }
                );
                // Non-final forms never change the parent, and a missing parent row also skips the
                // update.
                if (isFinal && parent is not null)
                {
                    UpdateParentStatus(entity, parent);
                    // The parent is saved only if the override changed it. Of the dotted entity
                    // name, only the last segment goes into the audit note, e.g. "Kanban status
                    // updated by " plus the form description.
                    if (parent.IsChanged())
                    {
                        FindSubStore<TParent>().Save(parent, CoreUtils.EntityName(typeof(TParent)).Split('.').Last() + " status updated by " + entity.Form.Description);
                    }
                }
            }
        }

        /// <summary>
        /// The base version changes nothing, so for stores that don't override it, IsChanged stays
        /// false and the parent is not saved.
        /// </summary>
        protected virtual void UpdateParentStatus(IDigitalFormInstance form, TParent parent)
        {
        }

        protected EntityFormStore() : base()
        {
        }

    }

    public class JobFormStore : EntityFormStore<JobForm, Job, JobLink>
    {

        public JobFormStore() : base()
        {
        }

    }

    public class JobITPFormStore : EntityFormStore<JobITPForm, JobITP, JobITPLink>
    {

        public JobITPFormStore() : base()
        {
        }

    }

    public class KanbanFormStore : EntityFormStore<KanbanForm, Kanban, KanbanLink>
    {
        protected override void UpdateParentStatus(IDigitalFormInstance instance, Kanban parent)
        {
            // The date is copied only when exactly one side is empty. A completed form sets a
            // blank Kanban's date, and a re-opened form clears a completed Kanban's date. If both
            // have dates, the Kanban keeps its own.
            if (instance.FormCompleted.IsEmpty() != parent.Completed.IsEmpty())
            {
                parent.Completed = instance.FormCompleted;
            }
        }

        public KanbanFormStore() : base()
        {
        }
    }

    public class LeaveRequestFormStore : EntityFormStore<LeaveRequestForm, LeaveRequest, LeaveRequestLink>
    {
        protected override void UpdateParentStatus(IDigitalFormInstance form, LeaveRequest parent)
        {
            base.UpdateParentStatus(form, parent);

            // Cancellation takes precedence over completion. If neither date is set, the form was
            // re-opened and the request goes back to InProgress.
            if (!form.FormCancelled.IsEmpty())
            {
                parent.Status = LeaveRequestStatus.Cancelled;
                // Trim drops the leading newline when StatusNotes was empty before.
                parent.StatusNotes = (parent.StatusNotes + "\nLeave Form cancelled by user").Trim();
            }
            else if (!form.FormCompleted.IsEmpty())
            {
                // Completion only advances a request that is still InProgress. Other statuses are
                // left as they are.
                if (parent.Status == LeaveRequestStatus.InProgress)
                {
                    parent.Status = LeaveRequestStatus.Submitted;
                    parent.StatusNotes = (parent.StatusNotes + "\nLeave Form submitted by user").Trim();
                }
            }
            else
            {
                parent.Status = LeaveRequestStatus.InProgress;
                parent.StatusNotes = (parent.StatusNotes + "\nLeave Form re-opened by user").Trim();
            }
        }

        public LeaveRequestFormStore() : base()
        {
        }
    }

    public class TimeSheetFormStore : EntityFormStore<TimeSheetForm, TimeSheet, TimeSheetLink>
    {

        public TimeSheetFormStore() : base()
        {
        }

    }

}
