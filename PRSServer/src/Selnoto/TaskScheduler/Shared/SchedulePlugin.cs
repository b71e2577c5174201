/*
 * Turns a due Schedule into work for one entity type T, either a Kanban task with its subscribers
 * or a Job, and copies a linked report Document onto it. Execute decides whether a schedule is due
 * from its due date minus the lead time. For the FromDueDate rollover it then advances and saves
 * the due date. For other rollovers it instead waits until no uncompleted task or job for that
 * schedule remains. Subclasses adjust the new record through LoadKanban or LoadJob, which run
 * after the schedule fields are copied and before the save.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Selnoto.TaskScheduler.Shared
{
    // Generic Plugin to load an entity, and schedule a kanban task, and/or fire a job when a schedule is due
    // LoadEntities is a bulk loader, so when making GET calls to the server to inquire about the
    // entities, it uses one call to get all the required definition
    public abstract class SchedulePlugin<T> : ISchedulePlugin
        where T: Entity, IPersistent, IRemotable, ISchedulable, new()
    {
        /// <summary>
        /// IDs with no matching record are simply absent from the result, so callers must match
        /// entities by ID rather than by position.
        /// </summary>
        public Entity[] LoadEntities(Guid[] ids)
        {
            using (Client<T> cl = new Client<T>())
            {   
                return cl.Load(Filter<T>.Where(x => x.ID).InList(ids)).ToArray();
            }
        }

        /// <summary>
        /// Default does nothing; an override may set extra fields, and they are persisted because
        /// the save in CreateKanban comes after this call.
        /// </summary>
        public virtual void LoadKanban(Kanban kanban, Schedule schedule, T entity)
        {
        }

        /// <summary>
        /// Default does nothing; an override's changes are persisted because CreateJob saves the
        /// job after this call.
        /// </summary>
        public virtual void LoadJob(Job job, Schedule schedule, T entity)
        {
        }

        /// <summary>
        /// The kanban is saved before subscribers and documents are created, and kanban.ID is read
        /// only after that save, so every link row points at the stored task.
        /// </summary>
        private Kanban CreateKanban(Schedule schedule, T Entity)
        {
            Logger.Send(LogType.Information, ClientFactory.UserID, $"  * Creating Scheduled Task: {schedule.DueDate} {schedule.Title}");
            Kanban kanban = new Kanban();
            kanban.Title = Entity.ToString() + " - " + schedule.Title;
            kanban.Notes = new string[] { schedule.Description };
            kanban.Schedule.ID = schedule.ID;
            kanban.Status = KanbanStatus.Open;
            kanban.Employee.ID = schedule.Employee.ID;
            kanban.Manager.ID = schedule.Manager.ID;
            kanban.DueDate = schedule.DueDate;
            kanban.Type.ID = schedule.KanbanType.ID;

            // Called before the save so subclass changes, such as the equipment link, are written
            // in the same save.
            this.LoadKanban(kanban, schedule, Entity);
            
            new Client<Kanban>().Save(kanban, "Task Created by Scheduler");

            // Subscriber rules, traced: employee A with manager B gives two rows, A as assignee
            // and B as manager. A with A gives one row carrying both flags. No employee with
            // manager B gives only B's manager row. A with no manager gives only A's assignee row.
            var list = new List<KanbanSubscriber>();

            if(kanban.Employee.ID != Guid.Empty)
            {
                if(kanban.Manager.ID == kanban.Employee.ID)
                {
                    var subscriber = new KanbanSubscriber();
                    subscriber.Kanban.ID = kanban.ID;
                    subscriber.Employee.ID = schedule.Employee.ID;
                    subscriber.Assignee = true;
                    subscriber.Manager = true;
                    list.Add(subscriber);
                }
                else
                {
                    var subscriber = new KanbanSubscriber();
                    subscriber.Kanban.ID = kanban.ID;
                    subscriber.Employee.ID = schedule.Employee.ID;
                    subscriber.Assignee = true;
                    list.Add(subscriber);
                }
            }
            // Skipped when the manager equals the employee, because the combined row above already
            // covers that person.
            if(kanban.Manager.ID != Guid.Empty && kanban.Manager.ID != kanban.Employee.ID)
            {
                var subscriber = new KanbanSubscriber();
                subscriber.Kanban.ID = kanban.ID;
                subscriber.Employee.ID = schedule.Manager.ID;
                subscriber.Manager = true;
                list.Add(subscriber);
            }

            // The list may be empty when neither employee nor manager is set.
            new Client<KanbanSubscriber>().Save(list, "");

            // The report is copied rather than linked: clearing the ID makes the save store a new
            // Document, the template stays untouched, and the new ID is read back after the save.
            if(schedule.Report.IsValid())
            {   Guid DocumentID = Guid.Empty;
                
                using (Client<Document> docClient = new Client<Document>())
                {
                    Document doc = docClient.Load(Filter<Document>.Where(x => x.ID).IsEqualTo(schedule.Report.ID)).FirstOrDefault();
                    if (doc != null)
                    {
                        doc.ID = Guid.Empty;
                        docClient.Save(doc, "Scheduled Task Report Created");
                        DocumentID = doc.ID;
                    }
                }

                // Stays empty when the report record could not be loaded, in which case the task
                // gets no document link.
                if(DocumentID != Guid.Empty)
                {
                    var kanbanDoc = new KanbanDocument();
                    kanbanDoc.Entity.ID = kanban.ID;
                    kanbanDoc.Document.ID = DocumentID;
                    new Client<KanbanDocument>().Save(kanbanDoc, "Scheduled Task Report Created");
                }
                
            }

            return kanban;
        }
        
        /// <summary>
        /// Works like CreateKanban, but the employee becomes site lead and the manager becomes
        /// project lead, no subscribers are created, and the report copy is linked through
        /// JobDocument.
        /// </summary>
        private void CreateJob(Schedule schedule, T entity)
        {
            Logger.Send(LogType.Information, ClientFactory.UserID, $"  * Creating Scheduled Job: {schedule.DueDate} {schedule.Title}");
            Job job = new Job();
            job.Schedule.ID = schedule.ID;
            job.ExpectedCompletionDate = schedule.DueDate;
            job.Name = entity.ToString() + " - " + schedule.Title;
            job.Notes = new string[] { schedule.Description };
            job.SiteLead.ID = schedule.Employee.ID;
            job.ProjectLead.ID = schedule.Manager.ID;
            this.LoadJob(job, schedule, entity);

            new Client<Job>().Save(job, "Scheduled Job Created");

            if (schedule.Report.IsValid())
            {
                Guid DocumentID = Guid.Empty;

                using (Client<Document> docClient = new Client<Document>())
                {
                    Document doc = docClient.Load(Filter<Document>.Where(x => x.ID).IsEqualTo(schedule.Report.ID)).FirstOrDefault();
                    if (doc != null)
                    {
                        doc.ID = Guid.Empty;
                        docClient.Save(doc, "Scheduled Task Report Created");
                        DocumentID = doc.ID;
                    }
                }

                if (DocumentID != Guid.Empty)
                {
                    var jobDoc = new JobDocument();
                    jobDoc.Entity.ID = job.ID;
                    jobDoc.Document.ID = DocumentID;
                    new Client<JobDocument>().Save(jobDoc, "Scheduled Task Report Created");
                }
            }


        }

        /// <summary>
        /// Returns true if any record of TType created by this schedule still has Completed at
        /// DateTime.MinValue, meaning it is not finished; only the ID column is fetched because
        /// only existence matters.
        /// </summary>
        private static bool IsOpen<TType>(Schedule schedule)
            where TType : Entity, IPersistent, IRemotable, IScheduleAction, new()
        {
            using (Client<TType> client = new Client<TType>())
            {
                Filter<TType> filter = Filter<TType>.Where(x => x.Schedule.ID).IsEqualTo(schedule.ID).And(x => x.Completed).IsEqualTo(DateTime.MinValue);

                Columns<TType> columns = Columns<TType>.None().Add(x => x.ID);

                return client.Query(filter, columns).Rows.Any();
            }
        }

        /// <summary>
        /// Non-generic entry point used by Scheduler; the cast throws if the entity is not a T, so
        /// the caller must pair each plugin with entities of its own class.
        /// </summary>
        public bool Execute(Schedule schedule, Entity entity)
        {
            return this.Execute(schedule, (T)entity);
        }
        
        /// <summary>
        /// Returns true only when it created a task or job; false means not yet due or, for
        /// non-FromDueDate rollovers, blocked by an open item.
        /// </summary>
        public virtual bool Execute(Schedule schedule, T entity)
        {
            // Example: due on the 10th with a lead time of 3 days, the lead date is the 7th, so
            // the schedule fires on any check from the 7th onward, whether or not earlier items
            // are still open.
            if ( schedule.Rollover.Equals(ScheduleRollover.FromDueDate) )
            {
                DateTime LeadDate = schedule.DueDate.AddDays(0 - schedule.LeadTime);
                if ( LeadDate <= DateTime.Now )
                {
                    // Fire off any tasks or jobs.
                    if (schedule.ScheduleType == ScheduleType.Task)
                        CreateKanban(schedule, entity);
                    else
                        CreateJob(schedule, entity);
                    // Without advancing the due date, every later check would fire again. The
                    // advance is one GetNextDate step from the old due date, so if the new lead
                    // date has also passed, the next check fires again.
                    schedule.DueDate = schedule.GetNextDate(schedule.DueDate);
                    new Client<Schedule>().Save(schedule, "Schedule Updated by Task (Due Date)");
                    return true;
                }
            }
            else
            {
                // Here the due date is never changed, so the open-item check is the only thing
                // that stops a duplicate on every tick; a new item appears only after the previous
                // one is completed.
                if(!(schedule.ScheduleType == ScheduleType.Task? IsOpen<Kanban>(schedule): IsOpen<Job>(schedule)))
                {
                    DateTime LeadDate = schedule.DueDate.AddDays(0 - schedule.LeadTime);
                    if(LeadDate <= DateTime.Now)
                    {
                        if (schedule.ScheduleType == ScheduleType.Task)
                            CreateKanban(schedule, entity);
                        else
                            CreateJob(schedule, entity);
                        return true;
                    }
                }
            }
            return false;
            
        }
    }
}
