/*
 * Static helpers that act on notifications the user has selected in a WPF screen. Most public
 * methods pass the selected ids and a per-notification lambda to PerformAction. PerformAction
 * loads those notifications with a fixed column set, runs the lambda on each one, and saves in one
 * batch only the notifications for which the lambda returned true. The lambdas open editors or
 * dialogs and create related records such as tasks, picking lists, deliveries and setouts. They
 * may also append a note to the description or set Closed. IsDigitalForm and GetEntityType resolve
 * the notification's EntityType string, and MakeVisible is a standalone layout helper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using Syncfusion.Data;
using Selnoto.Classes;

namespace PrivaTor
{
    public static class NotificationUtils
    {

        /// <summary>
        /// Loads one entity of a type known only at runtime. It returns the first row converted to
        /// that type, or null when no row matches or the object is not an Entity. When column names
        /// are given, only those columns are requested; otherwise null columns are passed to the
        /// client.
        /// </summary>
        private static Entity? LoadEntity(Type type, Guid id, params string[] columnnames)
        {
            // Activator is used because the generic Filter<T> can only be closed over the runtime
            // type here; the "ID" argument names the property compared with id.
            IFilter filter = ((IFilter)Activator.CreateInstance(typeof(Filter<>).MakeGenericType(type), "ID")!).IsEqualTo(id);
            IColumns columns = null;
            if (columnnames.Length > 0)
                columns = Columns.None(type).Add(columnnames);
            var client = ClientFactory.CreateClient(type);
            return client.Query(filter, columns, null, null).Rows.FirstOrDefault()?.ToObject(type) as Entity;
        }

        /// <summary>
        /// Returns true only when at least one notification was changed and saved. An empty id
        /// array shows a prompt and returns false before any query runs.
        /// </summary>
        private static bool PerformAction(Guid[] ids, Func<Notification, bool> action)
        {
            if (!ids.Any()) { MessageBox.Show("Please select a message first!"); return false; }
            var notifications = new List<Notification>();

            Notification[] list;

            // These are the only notification columns queried. The lambdas read from this set, so
            // a property not listed here is not fetched.
            var columns = new Columns<Notification>(ColumnTypeFlags.None);
            columns.Add(x => x.EntityID);
            columns.Add(x => x.EntityType);
            columns.Add(x => x.Closed);
            columns.Add(x => x.Sender.Name);
            columns.Add(x => x.Description);
            columns.Add(x => x.Title);
            columns.Add(x => x.Job.ID);
            columns.Add(x => x.Job.JobNumber);
            columns.Add(x => x.Sender.ID);
            columns.Add(x => x.Employee.ID);
            columns.Add(x => x.Created);

            using (new WaitCursor())
            {
                var client = new Client<Notification>();
                // No sort order is passed, so the actions run in whatever row order the query
                // returns.
                list = client
                    .Query(Filter<Notification>.Where(x => x.ID).InList(ids), columns, null, null)
                    .Rows
                    .Select(x => x.ToObject<Notification>())
                    .ToArray();

            }


            // Each action can show modal dialogs, so multiple selected notifications are handled
            // one after another.
            foreach (var notification in list)
            {

                if (action.Invoke(notification))
                {
                    notifications.Add(notification);
                }

            }

            // If every action returned false, nothing is written. Otherwise all accepted
            // notifications are saved together with an empty audit note.
            if (notifications.Any())
            {
                using (new WaitCursor())
                {
                    var client = new Client<Notification>();
                    client.Save(notifications, "");
                }
                return true;
            }

            return false;
        }


        /// <summary>
        /// Blank names return false before any type lookup. Otherwise the name must resolve to an
        /// entity type, which counts as a form when it implements IDigitalFormInstance.
        /// </summary>
        public static bool IsDigitalForm(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;

            var type = CoreUtils.GetEntity(name);

            return type.GetInterfaces().Contains(typeof(IDigitalFormInstance));
        }

        /// <summary>
        /// For ordinary names this returns the named type. For a digital form, it reads the type of
        /// the form's Parent property and returns the first generic argument that type inherits.
        /// For example, a Parent type built on a generic base closed over Job yields Job. Blank or
        /// unknown names give null.
        /// </summary>
        public static Type? GetEntityType(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;

            if (!IsDigitalForm(name))
                return CoreUtils.GetEntityOrNull(name);
            else
            {
                var form = CoreUtils.GetEntityOrNull(name);
                if (form is null) return null;
                var parentprop = CoreUtils.GetProperty(form, "Parent");
                var parenttype = parentprop.PropertyType;
                return parenttype.GetInheritedGenericTypeArguments().FirstOrDefault();
            }
        }


        /// <summary>
        /// All conditions are ANDed, so an empty list leaves the element visible. For example,
        /// (true, false) collapses it and returns false. Only the left and right margins are
        /// replaced; top and bottom are kept.
        /// </summary>
        public static bool MakeVisible(FrameworkElement element, float left, float right, params bool[] visibleconditions)
        {
            bool allVisible = true;
            foreach (var c in visibleconditions)
                allVisible &= c;

            element.Visibility = allVisible ? Visibility.Visible : Visibility.Collapsed;
            element.Margin = new Thickness(left, element.Margin.Top, right, element.Margin.Bottom);


            return allVisible;

        }

        /// <summary>
        /// Opens the record a notification points to. For a digital form, the form is loaded with
        /// just ID and Parent.ID to get ParentID, and the parent is then loaded as the type from
        /// GetEntityType. The notification is saved whenever the editor reports acceptance,
        /// although nothing on it is changed here.
        /// </summary>
        public static bool ViewEntity(Guid[] ids)
        {
            return PerformAction(ids, notification =>
            {
                var type = GetEntityType(notification.EntityType);
                var id = notification.EntityID;
                if (IsDigitalForm(notification.EntityType))
                    id = (LoadEntity(CoreUtils.GetEntity(notification.EntityType), notification.EntityID, "ID", "Parent.ID") as IDigitalFormInstance)!.ParentID();

                var entity = LoadEntity(type, id);



                // The grid is built by closing DynamicDataGrid<> over the runtime type, because
                // the entity type is not known at compile time.
                var grid = (DynamicGridUtils.CreateDynamicGrid(typeof(DynamicDataGrid<>), type) as IDynamicGrid)!;

                return grid.EditItems(new object[] { entity });

            });
        }

        /// <summary>
        /// Loads the form instance and opens it in the form editor. On acceptance, model.Update
        /// persists the form, and the notification counts as handled. A notification whose record
        /// is not an IDigitalFormInstance returns false.
        /// </summary>
        public static bool ViewForm(Guid[] ids)
        {
            return PerformAction(ids, notification =>
            {
                var form = LoadEntity(CoreUtils.GetEntity(notification.EntityType), notification.EntityID) as IDigitalFormInstance;
                if (form is not null)
                {
                    if (DynamicFormEditWindow.EditDigitalForm(form, out var model, null, null))
                    {
                        model.Update(null);
                        return true;
                    }
                }
                return false;
            });


        }

        /// <summary>
        /// Recipient selection: when selectrecipient is false, the recipient is Guid.Empty. When it
        /// is true, a sent-folder message goes back to its Employee, and any other message goes to
        /// its Sender. For example, prefix "RE:" with title "Stock" gives the subject "RE: Stock".
        /// </summary>
        public static bool ReplyOrForward(Guid[] ids, string prefix, bool selectrecipient, bool sentfolder)
        {
            return PerformAction(ids, notification =>
            {
                var description = new StringBuilder();
                // HH is the 24-hour clock, so a message created at 14:05 renders as "14:05PM".
                description.AppendFormat("\n\nAt {0:HH:mmtt} on {0:dd MMM yy}, {1} wrote:\n", notification.Created, notification.Sender.Name);
                // The description is HTML-stripped and split on newlines. Blank lines are dropped,
                // and each remaining line is trimmed and quoted with "> ".
                foreach (var msg in (string.IsNullOrWhiteSpace(notification.Description) ? "" : notification.Description.StripHTML()).Split('\n').Where(x => !string.IsNullOrWhiteSpace(x)))
                    description.AppendFormat("> {0}\n", msg.Trim());

                var scrn = new NotificationForm()
                {
                    Subject = $"{prefix} {notification.Title}",
                    Recipient = selectrecipient ? sentfolder ? notification.Employee.ID : notification.Sender.ID : Guid.Empty,
                    JobID = notification.Job.ID,
                    Description = description.ToString(),
                };

                // ShowDialog returns a nullable bool; null is treated the same as cancel.
                if (scrn.ShowDialog() ?? false)
                {
                    // The reply note is appended whether or not the user then dismisses the
                    // message, so the saved notification always records the reply.
                    notification.Description += "\nReplied to Message";
                    var result = MessageBox.Show($"Do you want to dismiss this message?", "Task Created",
                        MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                    {
                        notification.Closed = DateTime.Now;
                    }

                    return true;
                }

                return false;

            });


        }

        /// <summary>
        /// Pre-fills a Kanban task from the notification. The notification's description becomes
        /// the task's only note, its sender becomes the manager, and employeeid becomes the
        /// assignee.
        /// </summary>
        public static bool CreateTask(Guid[] ids, Guid employeeid)
        {
            return PerformAction(ids, notification =>
            {
                Kanban task = new()
                {
                    Title = notification.Title,
                    Notes = [notification.Description],
                    Status = KanbanStatus.ToDo,
                    Job = { ID = notification.Job.ID },
                    Employee = { ID = employeeid },
                    Manager = { ID = notification.Sender.ID }
                };

                if (DynamicGridUtils.EditEntity(task))
                {
                    using (new WaitCursor())
                    {
                        // The task is reloaded so that the appended note uses the stored employee
                        // name. The in-memory task had its employee set only by ID.
                        task = new Client<Kanban>().Load(Filter<Kanban>.Where(x => x.ID).IsEqualTo(task.ID)).FirstOrDefault();
                    }
                    notification.Description += $"\nCreated Task for {task.Employee.Name}";
                    var result = MessageBox.Show($"Do you want to dismiss this message?", "Task Created",
                        MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                    {
                        notification.Closed = DateTime.Now;
                    }

                    return true;
                }

                return false;
            });
        }

        /// <summary>
        /// Pre-fills a picking list from the notification, requested by the sender and assigned to
        /// employeeid, and opens it in a grid editor.
        /// </summary>
        public static bool CreatePickingList(Guid[] ids, Guid employeeid)
        {
            return PerformAction(ids, notification =>
            {
                PickingList pickinglist = new()
                {
                    Title = notification.Title,
                    Notes = new[] { notification.Description },
                    Job = { ID = notification.Job.ID },
                    Employee = { ID = employeeid },
                    RequestedBy = { ID = notification.Sender.ID }
                };

                var grid = new DynamicDataGrid<PickingList>();
                if (grid.EditItems(new[] { pickinglist }))
                {
                    // Number is read from the in-memory picking list after the editor returns.
                    notification.Description += $"\nCreated Picking List #{pickinglist.Number}";
                    var result = MessageBox.Show($"Do you want to dismiss this message?", "Picking List Created",
                        MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                    {
                        notification.Closed = DateTime.Now;
                    }

                    return true;
                }

                return false;
            });
        }


        /// <summary>
        /// Pre-fills a delivery for the notification's sender and job, due one day after today.
        /// </summary>
        public static bool CreateDelivery(Guid[] ids)
        {

            return PerformAction(ids, notification =>
            {
                Delivery delivery = new()
                {
                    Notes = notification.Description,
                    Due = DateTime.Today.AddDays(1), // Don't know. Set to tomorrow...
                    Employee = { ID = notification.Sender.ID },
                    Job = { ID = notification.Job.ID }
                };

                var grid = new DynamicDataGrid<Delivery>();
                if (grid.EditItems(new[] { delivery }))
                {
                    notification.Description += $"\nCreated Delivery# {delivery.Number}";
                    var result = MessageBox.Show($"Do you want to dismiss this message?", "Delivery Created",
                        MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                    {
                        notification.Closed = DateTime.Now;
                    }

                    return true;
                }

                return false;
            });
        }

        /// <summary>
        /// Links the notification to a job chosen in a selection dialog. Only Job.ID is changed,
        /// and the first selected ID is used.
        /// </summary>
        public static bool AttachToJob(Guid[] ids)
        {
            return PerformAction(ids, notification =>
            {
                MultiSelectDialog<Job> dialog = new MultiSelectDialog<Job>(null, Columns.None<Job>().Add(x => x.ID), false);
                if (dialog.ShowDialog(null, null, FilterType.Contains))
                {
                    notification.Job.ID = dialog.IDs().First();
                    return true;
                }

                return false;
            });
        }

        /// <summary>
        /// Opens the linked job in an editor. The lambda returns false on every path, so
        /// PerformAction never saves the notification and returns false.
        /// </summary>
        public static bool ViewJob(Guid[] ids)
        {
            return PerformAction(ids, notification =>
            {
                var job = new Client<Job>()
                    .Load(Filter<Job>.Where(x => x.ID).IsEqualTo(notification.Job.ID)).FirstOrDefault();
                if (job is null) return false;
                DynamicGridUtils.EditEntity(job);

                return false;
            });
        }

        /// <summary>
        /// Builds a setout from the notification and a chosen manufacturing template. The setout,
        /// one packet and its stages are saved before the user sees the setout editor. If the
        /// editor is cancelled, the setout is deleted and false is returned.
        /// </summary>
        public static bool CreateSetout(Guid[] ids)
        {
            return PerformAction(ids, notification =>
            {
                MultiSelectDialog<ManufacturingTemplate> dialog =
                    new(null, Columns.None<ManufacturingTemplate>().Add(x => x.ID), false);
                if (!dialog.ShowDialog(null, null, FilterType.Contains))
                    return false;

                var template = dialog
                    .Items()
                    .FirstOrDefault();

                Setout setout = null;
                ManufacturingPacket packet = null;
                List<ManufacturingPacketStage> packetStages = new();

                using (new WaitCursor())
                {
                    // Number prefix is the job number, today's date as yyMMdd, and a trailing
                    // dash. For example, job "J100" gives "J100-<yyMMdd>-".
                    var setoutnumber = $"{notification.Job.JobNumber}-{DateTime.Today:yyMMdd}-";
                    var lastsetout = new Client<Setout>()
                        .Query(Filter<Setout>.Where(x => x.Job.ID).IsEqualTo(notification.Job.ID)
                                .And(x => x.Number).BeginsWith(setoutnumber),
                            Columns.None<Setout>().Add(x => x.Number),
                            new SortOrder<Setout>(x => x.Number)).Rows;

                    // Find existing number with the same string to avid conflicts.
                    int count = 1;
                    // Picks the first unused two-digit suffix, starting at 01. For example, if -01
                    // and -02 already exist, count becomes 3 and the number ends in -03. Past 99,
                    // D2 gives three digits.
                    while (lastsetout.Any(r =>
                               r.Get<Setout, string>(c => c.Number).Equals($"{setoutnumber}{count:D2}")))
                        count++;


                    setout = new Setout()
                    {
                        Description = notification.Description,
                        Reference = notification.Title,
                        Number = $"{setoutnumber}{count:D2}"
                    };
                    setout.Job.ID = notification.Job.ID;

                    // The setout is saved here, before the packet is built, so that the packet can
                    // link to setout.ID.
                    new Client<Setout>().Save(setout, "Created from Notification");

                    // Create Manufacturing Packet
                    packet = new ManufacturingPacket()
                    {
                        Approved = DateTime.Now,
                        Setout =
                        {
                            ID = setout.ID
                        },
                        Serial = $"{setout.Number}-001",
                        Group = template.Factory.Name,
                        ManufacturingTemplate =
                        {
                            ID = template.ID,
                            Code = template.Code
                        },
                        Title = notification.Title,
                        Quantity = 1
                    };
                    new Client<ManufacturingPacket>().Save(packet, "Created from Notification");
                    // Template stages are loaded in Sequence order. Their time, sequence type and
                    // quality checks are copied, and progress fields start reset.
                    var stages = new Client<ManufacturingTemplateStage>().Load(Filter<ManufacturingTemplateStage>
                        .Where(x => x.Template.ID).IsEqualTo(packet.ManufacturingTemplate.ID), new SortOrder<ManufacturingTemplateStage>(x => x.Sequence));
                    foreach (var stage in stages)
                    {
                        var packetStage = new ManufacturingPacketStage()
                        {
                            Time = stage.Time,
                            Sequence = stage.Sequence,
                            SequenceType = stage.SequenceType,
                            Started = DateTime.MinValue,
                            PercentageComplete = 0,
                            Completed = DateTime.MinValue,
                            QualityChecks = stage.QualityChecks,
                            QualityStatus = QualityStatus.NotSet,
                            QualityNotes = ""
                        };
                        // Each stage's section is looked up separately. The section link is copied
                        // only when that section record is found; otherwise the packet stage has
                        // no section.
                        var section = new Client<ManufacturingSection>()
                            .Load(Filter<ManufacturingSection>.Where(x => x.ID).IsEqualTo(stage.Section.ID))
                            .FirstOrDefault();
                        if (section != null)
                        {
                            packetStage.ManufacturingSection.ID = stage.Section.ID;
                            packetStage.ManufacturingSection.Name = stage.Section.Name;
                        }

                        packetStages.Add(packetStage);
                    }

                    // All packet stages are saved in a single call once the loop finishes.
                    new Client<ManufacturingPacketStage>().Save(packetStages, "Created from Notification");
                }

                var grid = new DynamicDataGrid<Setout>();
                if (grid.EditItems(new[] { setout }))
                {
                    notification.Description += $"\nCreated Setout# {setout.Number}";
                    var result = MessageBox.Show($"Do you want to dismiss this message?", "Setout Created",
                        MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                    {
                        notification.Closed = DateTime.Now;
                    }

                    return true;
                }

                // The cancel path removes the setout saved above, so the number it used becomes
                // free again for the suffix search.
                using (new WaitCursor())
                {
                    new Client<Setout>().Delete(setout, "");
                }

                return false;
            });
        }

        /// <summary>
        /// Closes every selected notification now; each one is saved because the lambda always
        /// returns true.
        /// </summary>
        public static bool Archive(Guid[] ids)
        {
            return PerformAction(ids, notification =>
            {
                notification.Closed = DateTime.Now;
                return true;
            });
        }

        /// <summary>
        /// Reopens notifications by resetting Closed to DateTime.MinValue; every selected one is
        /// saved.
        /// </summary>
        public static bool Reopen(Guid[] ids)
        {
            return PerformAction(ids, notification =>
            {
                notification.Closed = DateTime.MinValue;
                return true;
            });
        }
    }
}
