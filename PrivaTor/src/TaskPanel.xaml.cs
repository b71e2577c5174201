/*
 * A task board that hosts several task views as tabs, each an ITaskControl, and acts as the host
 * they call back into. It builds each card's context menu and turns the choices into loads, edits
 * and saves of Kanban records and of the picking lists, setouts, deliveries and purchase orders
 * linked to them. Selected task models go through LoadKanbans and DoLoad, which fetch the records
 * in one query and note them in a per-panel cache; handlers change and save them, then refresh the
 * calling control. Creating a linked record runs DoCreate, then DoEdit in a grid built on demand,
 * then DoCache, then DoLink, which writes the link row and locks the task. Setup must run before
 * Refresh or a tab change, since it picks the saved tab and loads the task types.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using PRS.Shared;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public partial class TaskPanel : UserControl, IPanel<Kanban>, ITaskHost, IMasterDetailControl<Job>, IPropertiesPanel<TaskPanelProperties, CanConfigureTasksPanel>
    {
        /// <summary>
        /// Returns the array Setup fills; it is null until Setup has run, and the "Change Task
        /// Type" menu loops over it.
        /// </summary>
        public IList<KanbanType> KanbanTypes => kanbanTypes;
        /// <summary>
        /// The job whose tasks are shown. When null, Refresh hides the planner tab, and new tasks,
        /// picking lists, setouts and deliveries start with an empty job ID.
        /// </summary>
        public Job Master { get; set; }

        /// <summary>
        /// Maps each view type to the tab that shows it, filled in the constructor. Setup and
        /// Refresh select tabs through it, so a view type with no tab throws KeyNotFoundException
        /// there.
        /// </summary>
        private readonly Dictionary<KanbanViewType, System.Windows.Controls.TabItem> _viewmap = new Dictionary<KanbanViewType, System.Windows.Controls.TabItem>();

        /// <summary>
        /// Views that GetCurrentPanel has already set up and marked ready, so each tab's Setup runs
        /// once, the first time it is shown.
        /// </summary>
        private readonly List<ITaskControl> _initialized = new List<ITaskControl>();
        /// <summary>
        /// One editor grid per entity type, created by the first GetGrid call for that type and
        /// reused by every later create or edit.
        /// </summary>
        private readonly Dictionary<Type, IDynamicGrid> _grids = new Dictionary<Type, IDynamicGrid>();
        /// <summary>
        /// Pairs of task ID and an entity loaded or created for that task. DoLoad, the
        /// linked-entity fallback and DoCache add to it, and no member here removes entries.
        /// </summary>
        private readonly List<Tuple<Guid, Entity>> _entitycache = new List<Tuple<Guid, Entity>>();
        
        public TaskPanel()
        {
            InitializeComponent();

            // Every tab's content is taken as an ITaskControl; a tab whose content isn't one gives
            // null here, and the next line throws. Setting Host lets each view call PopulateMenu
            // and the create and edit methods on this panel.
            foreach (System.Windows.Controls.TabItem tab in TaskPanels.Items)
            {
                var content = (tab.Content as ITaskControl);
                _viewmap[content.KanbanViewType] = tab;
                content.Host = this;
            }
        }

        #region Card menu

        /// <summary>
        /// Asks first, then loads the tasks with ID, Completed and Status, stamps each with the
        /// given completion time and Completed status, and saves them in one call inside a modal
        /// progress window. The "Complete Task" item passes now; the calendar item passes the
        /// picked date.
        /// </summary>
        private void CompleteTask(ITaskControl control, IEnumerable<TaskModel> tasks, DateTime completed)
        {
            if (!MessageWindow.ShowYesNo("Are you sure you want to complete the selected tasks?", "Confirm Completion"))
                    return;
            
            Progress.ShowModal("Completing Tasks", progress =>
            {
                var kanbans = LoadKanbans(tasks, Columns.Required<Kanban>()
                    .Add(x => x.ID)
                    .Add(x => x.Completed)
                    .Add(x => x.Status)
                );
                
                foreach (var kanban in kanbans)
                {
                    kanban.Completed = completed;
                    kanban.Status = KanbanStatus.Completed;
                }
                Client.Save(kanbans, "Kanban Marked as Complete");
            });

            // Runs after ShowModal returns, so the view reloads only once the save has been made.
            control.Refresh();
        }
        
        private void AddChangeStatusButton(ITaskControl control, TaskModel[] models, MenuItem menu, string header, KanbanStatus status)
        {
            // Packs the control, the models and the target status into the item's tag; the click
            // handler gets that tuple back, so each status item carries its own status.
            menu.AddItem(header, image: null, tag: (control, models, status), click: ChangeStatus_Click);   
        }

        private void ChangeStatus_Click((ITaskControl control, TaskModel[] tasks, KanbanStatus status) obj)
        {
            // Unpacks the tag built by AddChangeStatusButton.
            var (control, tasks, status) = obj;
            
            if (!MessageWindow.ShowYesNo($"Are you sure you want to mark the selected tasks as {status}?", "Confirm Change Status"))
                return;
            
            Progress.ShowModal("Changing Status", progress =>
            {
                var kanbans = LoadKanbans(tasks, Columns.Required<Kanban>()
                    .Add(x => x.ID)
                    .Add(x => x.Completed)
                    .Add(x => x.Status)
                );
                
                foreach (var kanban in kanbans)
                {
                    // Only a move to Completed also stamps the completion time; for any other
                    // status the loaded Completed value is saved as it was.
                    if (status == KanbanStatus.Completed)
                        kanban.Completed = DateTime.Now;
                    
                    kanban.Status = status;
                }
                
                new Client<Kanban>().Save(kanbans, $"Kanban Marked as {status}");
            });

            control.Refresh();
        }
        
        /// <summary>
        /// Returns true when the current employee is the manager or the assignee of every task. At
        /// the first task that belongs to neither, the answer is the CanChangeOthersTasks
        /// permission alone. An empty sequence gives true.
        /// </summary>
        public bool CanChangeTasks(IEnumerable<TaskModel> models)
        {
            foreach (var model in models)
                if (!(App.EmployeeID.Equals(model.ManagerID) || App.EmployeeID.Equals(model.EmployeeID))) return Security.IsAllowed<CanChangeOthersTasks>();
            return true;
        }

        public void PopulateMenu(ITaskControl control, TaskModel task, ContextMenu menu)
        {
            // The menu is rebuilt each time it opens, so items never carry over from an earlier
            // card.
            menu.Items.Clear();
            
            // The clicked card is passed in so the control can combine it with its selection;
            // every handler below captures this same array.
            var models = control.SelectedModels(task).ToArray();
            
            /////////////////////////////////////////////////////////////////////////////////////////
            // References
            /////////////////////////////////////////////////////////////////////////////////////////
            var references = GetReferences(models);

            // True when any selected task already has a linked record; that hides Digital Forms,
            // job linking, the conversions and every status and assignment item below.
            var edit = references.Any(x => x.ReferenceType() is not null);
            // One entry per distinct reference type, with null standing for a plain task. A
            // selection mixing a task linked to a setout and a plain task gives two entries.
            var referenceTypes = references.Select(x => x.ReferenceType()).Distinct().ToArray();
            
            /////////////////////////////////////////////////////////////////////////////////////////
            // Digital Forms
            /////////////////////////////////////////////////////////////////////////////////////////
            
            var canChange = CanChangeTasks(models);
            {
                // The label follows the single reference type, or reads "Edit Task"/"Edit Tasks"
                // when it is null. The item is enabled only when all selected tasks share one
                // type, for example two tasks both linked to picking lists. EditReferences then
                // picks the editor from that type.
                menu.AddItem(referenceTypes.SingleOrDefault() == typeof(PickingList) ? "Edit Picking List Details" :
                    referenceTypes.SingleOrDefault() == typeof(Setout) ? "Edit Setout Details" :
                    referenceTypes.SingleOrDefault() == typeof(Delivery) ? "Edit Delivery Details" :
                    referenceTypes.SingleOrDefault() == typeof(PurchaseOrder) ? "Edit Order Details" :
                    $"Edit Task{(models.Length == 1 ? "" : "s")}", image: null, enabled: referenceTypes.Length == 1,
                    click: () =>
                    {
                        if (EditReferences(models))
                            control.Refresh();
                    });
                    
            }
            // Digital forms only for a single plain task. The loader fetches the full Kanban only
            // when needed, and the last argument tells whether the current user is the assignee.
            if (!edit && models.Length == 1)
            {
                var forms = menu.AddItem("Digital Forms");

                var model = models.First();
                forms.PopulateFormMenu<KanbanForm, Kanban, KanbanLink>(model.ID,
                    () => new Client<Kanban>().Load(Filter<Kanban>.Where(x => x.ID).IsEqualTo(model.ID)).First(),
                    model.EmployeeID == App.EmployeeID);
            }
            // Job linking and conversion are offered only when none of the selected tasks has a
            // completion date and none is linked.
            if (!models.Any(x => !ObmeLor.Core.CoreUtils.IsEmpty(x.CompletedDate)) && !edit)
            {
                menu.AddSeparatorIfNeeded();

                var job = menu.AddItem("Link to Job");
                // The job list is built when the submenu opens, not when the context menu is
                // built, so the job query runs only if the user opens it.
                job.SubmenuOpened += (o, e) => CreateJobSubMenu(control, job, models);

                // Each conversion handler uses only the first model, so these items appear only
                // for a single selection.
                if (models.Length == 1)
                {
                    menu.AddItem("Create Setout from Task", image: null, tag: models.First(), click: x => CreateSetout_Click(x));
                    menu.AddItem("Create Picking List from Task", image: null, tag: models, click: x => CreatePickingList_Click(x));
                    menu.AddItem("Create Delivery from Task", image: null, tag: models, click: x => CreateDelivery_Click(x));
                    menu.AddItem("Create Purchase Order from Task", image: null, tag: models, click: x => CreateOrder_Click(x));
                }
            }

            /////////////////////////////////////////////////////////////////////////////////////////
            // Task Specific Actions
            /////////////////////////////////////////////////////////////////////////////////////////
            
            if (!edit && canChange)
            {
                // The rest of the menu, from here on, needs unlinked tasks and permission to
                // change all of them.
                menu.AddSeparatorIfNeeded();
                // Filled now, but added to the menu only after the complete or archive items, so
                // it appears below them.
                var statusMenu = new MenuItem() { Header = "Change Status" };
                
                AddChangeStatusButton(control, models, statusMenu, "Open", KanbanStatus.Open);
                AddChangeStatusButton(control, models, statusMenu, "In Progress", KanbanStatus.InProgress);
                AddChangeStatusButton(control, models, statusMenu, "Waiting", KanbanStatus.Waiting);
                
                // If any selected task is still open, offer completing; if every one has a
                // completion date, offer archiving instead.
                if (models.Any(x => ObmeLor.Core.CoreUtils.IsEmpty(x.CompletedDate)))
                {
                    menu.AddItem(models.Length > 1 ? "Complete Tasks" : "Complete Task", image: null,
                        click: () =>
                        {
                            CompleteTask(control, models, DateTime.Now);
                        });

                    // Setting a completion date other than now needs its own permission.
                    if (Security.IsAllowed<CanSetKanbanCompletedDate>())
                    {
                        var completed = new MenuItem() { Tag = models };
                        completed.Header = "Set Completed Date";
                        var complete = new MenuItem();
                        // SelectedDate is set in the initializer, before the handler is attached,
                        // so it doesn't trigger a completion. Picking a date closes the menu and
                        // completes with that date, or with now if the selection was cleared.
                        var calendar = new System.Windows.Controls.Calendar() { SelectedDate = DateTime.MinValue, Tag = models};
                        calendar.SelectedDatesChanged += (o, e) =>
                        {
                            if (e.Source is not System.Windows.Controls.Calendar cal) return;
                            menu.IsOpen = false;
                            CompleteTask(control, models, cal.SelectedDate ?? DateTime.Now);
                        };
                        complete.Header = calendar;
                        // The calendarItem style comes from this control's resources and hosts the
                        // Calendar as the menu item's header.
                        complete.Style = Resources["calendarItem"] as Style;
                        
                        completed.Items.Add(complete);
                        
                        menu.Items.Add(completed);
                    }
                }
                else
                {
                    // Archiving stamps Closed with the current time and leaves Status and
                    // Completed as they are; the confirmation text calls this removing the tasks
                    // from the list.
                    menu.AddItem(models.Length > 1 ? "Archive Tasks" : "Archive Task", image: null, tag: models, click:
                        (models) =>
                        {
                            if (!MessageWindow.ShowYesNo("Are you sure you want to remove the selected tasks from the list?", "Confirm removal"))
                                return;
                            Progress.ShowModal("Closing Kanbans", progress =>
                            {
                                var kanbans = LoadKanbans(models, Columns.Required<Kanban>()
                                    .Add(x => x.ID)
                                    .Add(x => x.Closed)
                                );
                                foreach (var kanban in kanbans)
                                {
                                    kanban.Closed = DateTime.Now;
                                }
                                new Client<Kanban>().Save(kanbans, "Kanban Marked as Closed");
                            });
                            control.Refresh();
                        });
                }
                
                menu.Items.Add(statusMenu);

                var kanbantypemenu = menu.AddItem("Change Task Type");

                // One item per non-hidden type loaded in Setup. The tag is the type itself, which
                // the handler receives and writes into every selected task.
                foreach (var type in KanbanTypes)
                {
                    kanbantypemenu.AddItem($"{type.Code}: {type.Description}", image: null, tag: type, click:
                        (type) =>
                        {
                            Progress.ShowModal("Changing Task Type", progress =>
                            {
                                var kanbans = LoadKanbans(models, Columns.Required<Kanban>()
                                    .Add(x => x.ID)
                                    .Add(x => x.Type.ID)
                                );
                                foreach (var kanban in kanbans)
                                {
                                    // Only the type link's ID changes; the audit note uses the
                                    // type's string form.
                                    kanban.Type.ID = type.ID;
                                }
                                new Client<Kanban>().Save(kanbans, $"Kanban Task Type changed to {type}");
                            });
                            control.Refresh();
                        });
                }
                
                
                var duedatemenu = menu.AddItem("Change Due Date");

                var duedate = new MenuItem();
                // Preselects the single task's due date, or today when several tasks are selected.
                // The Tag holds the models array, which the handler reads back as
                // IList<TaskModel>; an array implements that interface.
                var calenderMenu = new System.Windows.Controls.Calendar() { SelectedDate = models.Length == 1 ? models[0].DueDate : DateTime.Today, Tag = models};
                calenderMenu.SelectedDatesChanged += (o, e) =>
                {
                    if (e.Source is not System.Windows.Controls.Calendar cal) return;
                    // A cleared selection falls back to DateTime.Now, which includes the time of
                    // day.
                    var selectedDate = cal.SelectedDate ?? DateTime.Now;
                    var models = (cal.Tag as IList<TaskModel>);

                    Progress.ShowModal("Changing Due Date", progress =>
                    {
                        var kanbans = LoadKanbans(models, Columns.Required<Kanban>()
                            .Add(x => x.ID)
                            .Add(x => x.DueDate)
                        );
                        foreach (var kanban in kanbans)
                        {
                            kanban.DueDate = selectedDate;
                        }
                        new Client<Kanban>().Save(kanbans, $"Kanban Due Date changed to {selectedDate:dd MMM yyyy}");
                    });
                    control.Refresh();
                    
                    // Closes the context menu once the save and refresh have run.
                    menu.IsOpen = false;
                };
                duedate.Header = calenderMenu;
                duedate.Style = Resources["calendarItem"] as Style;
                
                duedatemenu.Items.Add(duedate);
                
                menu.AddSeparatorIfNeeded();

                // Both handlers get the control and the models as one tuple, so they can refresh
                // the right view after saving.
                menu.AddItem("Assign To...", image: null, tag: (control, models), click: tup => SetAssignee_Click(tup));
                menu.AddItem("Set Manager...", image: null, tag: (control, models), click: tup => SetManager_Click(tup));
                
                // Subscribers are managed for one task at a time.
                if(models.Length == 1)
                    menu.AddItem("Manage Subscribers", image: null, tag: models.First(), click: Subscribers_Click);
            }
        }
        
        private void SetAssignee_Click((ITaskControl control, TaskModel[] models) tuple)
        {
            // The tasks are loaded before the dialog, since the lookup filter is built from them.
            // If the dialog is cancelled, nothing is saved and the view is not refreshed. If an
            // employee is chosen, it is copied into every task's Employee link and all are saved
            // in one call.
            var kanbans = LoadKanbans(tuple.models, Columns.Required<Kanban>()
                .Add(x => x.ID)
                .Add(x => x.Employee.ID)
                .Add(x => x.Type.ID)).ToArray();
            if (MultiSelectDialog.SelectItem(out Employee employee,
                    LookupFactory.DefineLookupFilter<Kanban, Employee, EmployeeLink>(x => x.Employee, kanbans),
                    LookupFactory.DefineLookupColumns<Kanban, Employee, EmployeeLink>(x => x.Employee),
                    "Select Assignee for Task"))
            {
                foreach (var kanban in kanbans)
                {
                    kanban.Employee.CopyFrom(employee);
                }
                Client.Save(kanbans, "Set Assignee");
                tuple.control.Refresh();
            }
        }
        
        private void SetManager_Click((ITaskControl control, TaskModel[] models) tuple)
        {
            // Works like SetAssignee_Click, but fills the Manager link instead.
            var kanbans = LoadKanbans(tuple.models, Columns.Required<Kanban>()
                .Add(x => x.ID)
                .Add(x => x.Manager.ID)).ToArray();
            if (MultiSelectDialog.SelectItem(out Employee employee,
                    LookupFactory.DefineLookupFilter<Kanban, Employee, EmployeeLink>(x => x.Manager, kanbans),
                    LookupFactory.DefineLookupColumns<Kanban, Employee, EmployeeLink>(x => x.Manager),
                    "Select Manager for Task"))
            {
                foreach (var kanban in kanbans)
                {
                    kanban.Manager.CopyFrom(employee);
                }
                Client.Save(kanbans, "Set Manager");
                tuple.control.Refresh();
            }
        }
        
        private void Subscribers_Click(TaskModel model)
        {
            // Only ID and Number are needed; the number appears in the dialog title.
            var kanban = LoadKanbans(new[] {model}, Columns.Required<Kanban>()
                .Add(x => x.ID).Add(x => x.Number)).First();
            ManageSubscribers(kanban);
        }
        
        /// <summary>
        /// Public and static, so any caller with a Kanban can open the modal 400 by 400 subscriber
        /// grid for that task.
        /// </summary>
        public static void ManageSubscribers(Kanban kanban)
        {
            var grid = new KanbanSubscriberGrid(kanban);
            var window = DynamicGridUtils.CreateGridWindow(@$"Manage subscribers for Task #{kanban.Number}", grid);
            window.Width = 400;
            window.Height = 400;
            window.ShowDialog();
        }

        private void CreateJobSubMenu(ITaskControl control, MenuItem job, IEnumerable<TaskModel> tasks)
        {
            // The submenu is rebuilt on every opening. The "Loading..." placeholder is cleared
            // right away inside the wait cursor, and the job query then runs on this thread.
            job.Items.Clear();
            
            job.Items.Add(new MenuItem() { Header = @"Loading...", IsEnabled = false});
            using (new WaitCursor())
            {
                job.Items.Clear();
                
                // The filter, columns and sort come from LookupFactory's Job lookup definitions.
                foreach (var row in new Client<Job>().Query(LookupFactory.DefineFilter<Job>(),
                             LookupFactory.DefineColumns<Job>(), LookupFactory.DefineSort<Job>()).Rows)
                {
                    var jobnum = row.Get<Job, string>(x => x.JobNumber);
                    var name = row.Get<Job, string>(x => x.Name);
                    // Each job item captures its own row; since C# 5 the foreach variable is new
                    // on each pass, so clicking writes that job's ID into every selected task.
                    job.AddItem($"{jobnum}: {name}", image: null, tag: tasks, click:
                        (tasks) =>
                        {
                            using (new WaitCursor())
                            {
                                var kanbans = LoadKanbans(tasks, Columns.Required<Kanban>()
                                    .Add(x => x.ID)
                                    .Add(x => x.Job.ID)
                                );
                                foreach (var kanban in kanbans)
                                {
                                    kanban.Job.ID = row.Get<Job, Guid>(x => x.ID);
                                }
                                new Client<Kanban>().Save(kanbans, "Updated Job Number");
                                control.Refresh();
                            }
                        });
                }
            }
        }
        
        #endregion

        #region Menu items
        
        /// <summary>
        /// Returns the ID of a PDF copy of a task document when the file is plain text or a PNG,
        /// BMP, JPG or JPEG image, and the original ID otherwise. The copy is saved as a new
        /// Document with the same base name and a .pdf extension. If the document record can't be
        /// loaded, the error is logged and the original ID is returned.
        /// </summary>
        private static Guid ProcessKanbanDocument(KanbanDocument docref)
        {
            Guid docid = docref.Document.ID;

            var extension = Path.GetExtension(docref.Document.FileName).ToLower();

            // The extension is lowercased first, so "notes.TXT" gives ".txt" and matches.
            if (extension.EndsWith("txt"))
            {
                var doc = new Client<Document>().Load(Filter<Document>.Where(x => x.ID).IsEqualTo(docref.Document.ID))
                    .FirstOrDefault();

                if (doc is null)
                {
                    Logger.Send(LogType.Error, "", $"Document {docref.Document.ID} does not exist!");
                    return docref.Document.ID;
                }
                
                PdfDocument pdf = new PdfDocument();
                
                PdfGraphics graphics = pdf.Pages.Add().Graphics;
                PdfFont font = new PdfStandardFont(PdfFontFamily.Courier, 12);
                // The bytes are read as UTF-8 and drawn in 12-point Courier from the top-left
                // corner of one page.
                var text = System.Text.Encoding.UTF8.GetString(doc.Data);
                graphics.DrawString(text, font, PdfBrushes.Black, new PointF(0, 0));
                
                var stream = new MemoryStream();
                pdf.Save(stream);
                // The PDF bytes are already in the stream when the document is closed; the stream
                // is read on the next lines.
                pdf.Close(true);

                var data = stream.ToArray();
                Document converted = new Document()
                {
                    Data = data,
                    FileName = Path.ChangeExtension(docref.Document.FileName, "pdf"),
                    CRC = CoreUtils.CalculateCRC(data),
                    TimeStamp = DateTime.Now
                };
                    
                new Client<Document>().Save(converted, "Converted from Text");
                    
                // The caller compares this ID with the original to decide whether to point the
                // task's document link at the PDF.
                return converted.ID;
            }

            if (extension.EndsWith("png") || extension.EndsWith("bmp") || extension.EndsWith("jpg") ||
                extension.EndsWith("jpeg"))
            {
                // Create a new PDF document

                var doc = new Client<Document>().Load(Filter<Document>.Where(x => x.ID).IsEqualTo(docref.Document.ID))
                    .FirstOrDefault();

                if (doc is null)
                {
                    Logger.Send(LogType.Error, "", $"Document {docref.Document.ID} does not exist!");
                    return docref.Document.ID;
                }
                
                // The page takes the image's own width and height. Orientation is portrait only
                // when the image is taller than wide, so a square image gives landscape. The image
                // is drawn at the origin.
                PdfBitmap image = new PdfBitmap(new MemoryStream(doc.Data));
                PdfDocument pdf = new PdfDocument
                {
                    PageSettings =
                    {
                        Orientation = image.Height > image.Width
                            ? PdfPageOrientation.Portrait
                            : PdfPageOrientation.Landscape,
                        Size = new SizeF(image.Width, image.Height)
                    }
                };
                pdf.Pages.Add().Graphics.DrawImage(image, 0, 0);

                var stream = new MemoryStream();
                pdf.Save(stream);
                pdf.Close(true);
                
                var data = stream.ToArray();
                Document converted = new Document()
                {
                    Data = data,
                    FileName = Path.ChangeExtension(docref.Document.FileName, "pdf"),
                    CRC = CoreUtils.CalculateCRC(data),
                    TimeStamp = DateTime.Now
                };
                    
                new Client<Document>().Save(converted, "Converted from Image");
                    
                return converted.ID;
            }

            return docid;
        }
        
        /// <summary>
        /// Turns one task into a setout. It needs the manufacturing template with code "PRS". A
        /// first progress window loads that template's stages in sequence order, the task, and the
        /// existing setout numbers for the task's job, then picks a free number. CreateSetout then
        /// opens the editor. Only if that returns a setout does a second window build the
        /// manufacturing packet and its stages, copy the task's documents and tag the task's title.
        /// </summary>
        private void CreateSetout_Click(TaskModel task)
        {
            if (!MessageWindow.ShowYesNo($"This will convert this task into a Setout.\n\nDo you wish to continue?", "Confirmation"))
                return;
            
            var template = new Client<ManufacturingTemplate>()
                .Load(Filter<ManufacturingTemplate>.Where(x => x.Code).IsEqualTo("PRS")).FirstOrDefault();
            if (template is null){
                MessageWindow.ShowMessage("[Pressing] Template does not exist!", "No template");
                return;
            }
            
            // These are set inside the progress lambda and read after it. setoutNumber stays null
            // when the task wasn't found, which ends the method below.
            string setoutNumber = null;
            Kanban kanban = null;
            var tstages = Array.Empty<ManufacturingTemplateStage>();
            
            Progress.ShowModal("Creating Setout", progress =>
            {
                var kanbanFilter = Filter<Kanban>.Where(x => x.ID).IsEqualTo(task.ID);
                
                var data = new Client<ManufacturingTemplateStage>().Query(
                    Filter<ManufacturingTemplateStage>.Where(x => x.Template.ID).IsEqualTo(template.ID),
                    null,
                    new SortOrder<ManufacturingTemplateStage>(x => x.Sequence, SortDirection.Ascending));

                tstages = data.Rows.Select(x => x.ToObject<ManufacturingTemplateStage>()).ToArray();
                kanban = new Client<Kanban>().Load(kanbanFilter).FirstOrDefault();

                if (kanban is null)
                {
                    MessageWindow.ShowMessage("Task does not exist!", "No task");
                    return;
                }

                progress.Report("Creating Setouts");
                
                // The subquery picks setouts on the job of this task; only their numbers are
                // needed for the clash check.
                var allocated = new Client<Setout>()
                    .Query(Filter<Setout>.Where(x => x.Job.ID).InQuery(kanbanFilter, x => x.Job.ID),
                        Columns.None<Setout>().Add(x => x.Job.JobNumber).Add(x => x.Number)).Rows;

                // Numbers follow job-yyMMdd-n, with n counting up from 1 until no existing setout
                // has that number. For job J1, if J1-<day>-1 and J1-<day>-2 exist, the loop stops
                // at J1-<day>-3.
                int index = 0;
                string sreq = "";
                do
                {
                    index++;
                    sreq = $"{kanban.Job.JobNumber}-{DateTime.Now:yyMMdd}-{index}";
                }
                while(allocated.Any(r => sreq.Equals(r.Get<Setout, string>(c => c.Number))));

                setoutNumber = sreq;
            });
            
            if (setoutNumber is null || kanban is null)
                return;
            
            var result = CreateSetout(task, s =>
            {
                s.Number = setoutNumber;
                // customise runs after CreateSetout's defaults, so this job ID, taken from the
                // task, replaces the Master job set there.
                s.Job.ID = task.JobID;
                // The summary, or the description stripped of HTML when the summary is blank, is
                // put in front of the task notes, and all are joined with a line of equals signs.
                // Summary "Cut panels" and notes ["n1"] give "Cut panels", the separator line,
                // then "n1".
                var note = kanban.Notes.ToList();
                var request = kanban.Summary;
                if (string.IsNullOrWhiteSpace(request))
                    request = kanban.Description.StripHTML();
                if (!string.IsNullOrWhiteSpace(request))
                    note.Insert(0, request);
                s.Description = string.Join("\n==========================================\n", note);
            });
            
            if (result is not null)
            {
                Progress.ShowModal("Creating Manufacturing Packet", progress =>
                {
                    // The packet takes the template code as its serial, the task's title and due
                    // date, and a quantity of 1, and is approved at once.
                    var packet = new ManufacturingPacket
                    {
                        Serial = template.Code,
                        Title = kanban.Title,
                        Quantity = 1,
                        BarcodeQty = 1,
                        DueDate = kanban.DueDate,
                    };
                    
                    packet.Approved = DateTime.Now;
                    packet.ManufacturingTemplate.ID = template.ID;
                    packet.ManufacturingTemplate.Code = template.Code;
                    
                    packet.ManufacturingTemplate.Factory.ID = template.Factory.ID;
                    
                    packet.Setout.ID = result.ID;

                    new Client<ManufacturingPacket>().Save(packet, "Created from Task");

                    // packet.ID is read after the save above. DoLink links the packet to the task
                    // and locks the task, and waits for both saves.
                    DoLink<ManufacturingPacketKanban, ManufacturingPacket, ManufacturingPacketLink>(task, packet.ID);

                    var stages = new List<ManufacturingPacketStage>();

                    // One packet stage per template stage, in the loaded sequence order. Each
                    // starts unstarted and uncompleted (MinValue), at 0 percent, with quality
                    // pending, and takes the section's ID and name.
                    foreach (var tStage in tstages)
                    {
                        ManufacturingPacketStage stage = new ManufacturingPacketStage
                        {
                            Time = tStage.Time,
                            Sequence = tStage.Sequence,
                            SequenceType = tStage.SequenceType,
                            Started = DateTime.MinValue,
                            PercentageComplete = 0,
                            Completed = DateTime.MinValue,
                            QualityChecks = tStage.QualityChecks,
                            QualityStatus = QualityStatus.Pending,
                            QualityNotes = ""
                        };
                        stage.Parent.ID = packet.ID;

                        stage.ManufacturingSection.ID = tStage.Section.ID;
                        stage.ManufacturingSection.Name = tStage.Section.Name;
                        
                        stages.Add(stage);
                    }
                    
                    new Client<ManufacturingPacketStage>().Save(stages, "Created from Task", (_, _) => { });

                    progress.Report("Processing Documents");
                    
                    var setoutdocs = new List<SetoutDocument>();
                    var kanbandocs = new List<KanbanDocument>();
                    
                    // Every task document gets a setout link to its processed ID. When
                    // ProcessKanbanDocument made a PDF, the task's own link is also pointed at the
                    // PDF and saved, so both records share it.
                    foreach (var docref in new Client<KanbanDocument>().Load(Filter<KanbanDocument>.Where(x => x.Entity.ID).IsEqualTo(kanban.ID)))
                    {
                        Guid docid = ProcessKanbanDocument(docref);

                        var setoutdocref = new SetoutDocument();
                        setoutdocref.Entity.ID = result.ID;
                        setoutdocref.Document.ID = docid;
                        setoutdocs.Add(setoutdocref);

                        // The document ID has been changed! Save the new one.
                        if (docid != docref.Document.ID)
                        {
                            docref.Document.ID = docid;
                            kanbandocs.Add(docref);
                        }
                    }
                    
                    new Client<SetoutDocument>().Save(setoutdocs, "Converted from Task", (_, _) => { });
                    new Client<KanbanDocument>().Save(kanbandocs, "Converted to PDF", (_, _) => { });
                    
                    progress.Report("Updating Task");
                    // Appends the setout number to the task title, as in "Kitchen" becoming
                    // "Kitchen (J1-<day>-1)".
                    kanban.Title += $" ({result.Number})";
                    new Client<Kanban>().Save(kanban, "Converting Kanban to Setout");
                });

                // Refreshes the whole panel, not only the view the menu came from.
                Refresh();
            }
        }

        private void CreatePickingList_Click(TaskModel[] tasks)
        {
            // Only the first task is used. The full Kanban is loaded through Query so its manager,
            // summary, description and notes are at hand.
            var task = tasks.First();
            var kanban = new Client<Kanban>().Query(Filter<Kanban>.Where(x => x.ID).IsEqualTo(task.ID)).Rows.First().ToObject<Kanban>();

            var result = CreatePickingList(task, pickingList =>
            {
                // The picking list is requested by the task's manager, and its employee link is
                // set to Guid.Empty.
                pickingList.RequestedBy.ID = kanban.Manager.ID;
                pickingList.Employee.ID = Guid.Empty;
                pickingList.Title = kanban.Title;
                // The request prefers the summary, then the description stripped of HTML, then the
                // notes joined by newlines.
                pickingList.Request = string.IsNullOrWhiteSpace(kanban.Summary)
                    ? (string.IsNullOrWhiteSpace(kanban.Description)
                        ? string.Join("\n", kanban.Notes)
                        : kanban.Description.StripHTML())
                    : kanban.Summary;
                pickingList.Notes = kanban.Notes;
                pickingList.Due = kanban.DueDate;
                pickingList.Job.ID = task.JobID;
            });

            if (result is not null)
            {
                Progress.ShowModal("Updating Documents", progress =>
                {
                    progress.Report("Updating Documents");
                    var pickinglistdocs = new List<PickingListDocument>();
                    // Document links are copied to the picking list as they are, with no PDF
                    // conversion.
                    foreach (var docref in new Client<KanbanDocument>().Load(Filter<KanbanDocument>.Where(x => x.Entity.ID).IsEqualTo(kanban.ID)))
                    {
                        var pickingdocref = new PickingListDocument();
                        pickingdocref.Entity.ID = result.ID;
                        pickingdocref.Document.ID = docref.Document.ID;
                        pickinglistdocs.Add(pickingdocref);
                    }
                    new Client<PickingListDocument>().Save(pickinglistdocs, "Converted from Task",
                        (_, _) => { });

                    progress.Report("Updating Task");
                    // After conversion the task is set back to Open, its completion date is reset
                    // to MinValue, and the picking-list number is added to its title.
                    kanban.Status = KanbanStatus.Open;
                    kanban.Completed = DateTime.MinValue;
                    kanban.Title += $" (Picking List #{result.Number})";
                    new Client<Kanban>().Save(kanban, "Converted to Picking List", (_, _) => { });
                });
                
                MessageWindow.ShowMessage($"Created Picking List {result.Number}", "Success");
                
                Refresh();
            }
        }

        private void CreateDelivery_Click(TaskModel[] tasks)
        {
            // No extra settings are passed, so the delivery carries only CreateDelivery's job
            // defaults.
            var result = CreateDelivery(tasks.First(), d =>
            {
            });
            if (result is not null) Refresh();
        }

        private void CreateOrder_Click(TaskModel[] tasks)
        {
            // No extra settings are passed; CreateOrder sets no fields of its own before the
            // editor opens.
            var result = CreateOrder(tasks.First(), p =>
            {
            });
            if (result is not null) Refresh();
        }
        
        #endregion Menu Items
        
        /// <summary>
        /// Set for the length of the handler below; a SelectionChanged raised during that time
        /// returns at once.
        /// </summary>
        private bool _bTabChanging = false;
        public event DataModelUpdateEvent OnUpdateDataModel;
        public bool IsReady { get; set; }
        
        private void TaskPanels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that also bubbles up from selectors inside the
            // tabs, so only events whose source is a TabControl go on. Nothing happens until the
            // host has set IsReady.
            if (!IsReady) return;

            if (e.Source is not System.Windows.Controls.TabControl)
                return;

            if (_bTabChanging) return;
            
            try
            {
                _bTabChanging = true;
                
                var currenttab = GetCurrentPanel();
                if (currenttab != null)
                {
                    // The chosen view is saved to the user's settings at once, so the next Setup
                    // reopens this tab.
                    KanbanSettings.ViewType = currenttab.KanbanViewType;
                    new UserConfiguration<KanbanSettings>().Save(KanbanSettings);

                    currenttab.Refresh();
                    // Tells listeners the section name and data model of the view now shown.
                    OnUpdateDataModel?.Invoke(SectionName, DataModel(Selection.Selected));
                }
            }
            finally
            {
                _bTabChanging = false;
            }
        }
        
        public void CreateToolbarButtons(IPanelHost host)
        {
            // "New Task" is always offered and refreshes the panel only when CreateKanban returns
            // a saved task.
            host.CreatePanelAction(new PanelAction()
            {
                Caption = "New Task",
                OnExecute = a =>
                {
                    if (CreateKanban(k =>
                    {
                    }) is not null) Refresh();
                },
                ImageSource = Lucide.plus_square
            });

            if (Security.CanView<KanbanType>())
            {
                host.CreateSetupAction(new PanelAction()
                {
                    Caption = "Task Types",
                    ImageSource = Lucide.clipboard_list,
                    OnExecute = (a) =>
                    {
                        var masterList = new MasterList(typeof(KanbanType));
                        masterList.ShowDialog();
                    }
                });
            }

            if (Security.CanView<KanbanPriority>())
            {
                host.CreateSetupAction(new PanelAction()
                {
                    Caption = "Task Priorities",
                    ImageSource = Lucide.settings_2,
                    OnExecute = (a) => {
                        var masterList = new MasterList(typeof(KanbanPriority));
                        masterList.ShowDialog();
                    }
                });    
                
                // This check sits inside the priority check, so "View Template" needs both the
                // right to view priorities and CanConfigureTasksPanel.
                if (Security.IsAllowed<CanConfigureTasksPanel>())
                {
                    host.CreateSetupAction(new PanelAction()
                    {
                        Caption = "View Template",
                        ImageSource = Lucide.layout_template,
                        OnExecute = (a) =>
                        {
                            var viewTemplate = ViewTemplate;
                            // The editor changes the cached template object. It is saved globally
                            // and applied to the card fields only when EditItems returns true.
                            if (new DynamicItemsListGrid<KanbanViewTemplate>().EditItems(new[] { viewTemplate }))
                            {
                                new GlobalConfiguration<KanbanViewTemplate>().Save(viewTemplate);
                                KanbanCardFields.Apply(viewTemplate);
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// No selection is reported to the host; it always gets an empty dictionary.
        /// </summary>
        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>();
        }

        public void Heartbeat(TimeSpan time)
        {
            
        }

        /// <summary>
        /// Loaded from global configuration on first use; later reads and the template editor share
        /// that one instance.
        /// </summary>
        public KanbanViewTemplate ViewTemplate
        {
            get
            {
                if (_viewTemplate is null)
                    _viewTemplate = new GlobalConfiguration<KanbanViewTemplate>().Load();
                return _viewTemplate;
            }
        }

        /// <summary>
        /// Loaded from the user's configuration on first use; Setup reloads it every time it runs.
        /// </summary>
        public KanbanSettings KanbanSettings
        {
            get
            {
                if (_settings is null)
                    _settings = new UserConfiguration<KanbanSettings>().Load();
                return _settings;
            }
        }

        /// <summary>
        /// Saves only when the settings have been loaded.
        /// </summary>
        public void SaveSettings()
        {
            if (_settings is not null)
                new UserConfiguration<KanbanSettings>().Save(_settings);
        }

        private KanbanType[] kanbanTypes;
        private KanbanSettings _settings;
        private KanbanViewTemplate _viewTemplate;
        
        public void Setup()
        {
            // Settings must be loaded before the saved view type is used to pick the tab, and the
            // card template is applied before any view draws cards.
            _settings = new UserConfiguration<KanbanSettings>().Load();
            KanbanCardFields.Apply(ViewTemplate);
            
            // Selecting the tab here raises SelectionChanged; the handler returns early until
            // IsReady is true.
            TaskPanels.SelectedItem = _viewmap[_settings.ViewType];
            // Only non-hidden types are loaded, with just ID, code and description, which is all
            // the type menu shows.
            kanbanTypes = new Client<KanbanType>().Query(Filter<KanbanType>.Where(x => x.Hidden).IsEqualTo(false), Columns.None<KanbanType>()
                .Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.Description)).Rows.Select(x => x.ToObject<KanbanType>()).ToArray();
        }

        public void Shutdown(CancelEventArgs cancel)
        {
            
        }

        public void Refresh()
        {
            // The planner tab is shown only for a Master job. Without one, a selected planner tab
            // is first swapped for the Status view and then hidden.
            if (Master is null)
            {
                if (object.Equals(TaskPanels.SelectedItem, TasksPlannerTabItem))
                    TaskPanels.SelectedItem = _viewmap[KanbanViewType.Status];
                TasksPlannerTabItem.Visibility = Visibility.Collapsed;
            }
            else
            {
                TasksPlannerTabItem.Visibility = Visibility.Visible;
            }
            // GetCurrentPanel may run the view's Setup before this refresh.
            GetCurrentPanel()?.Refresh();
        }
        
        /// <summary>
        /// Both the section name and the data model come from the current view, so they change when
        /// the tab changes.
        /// </summary>
        public string SectionName => GetCurrentPanel().SectionName;

        public TaskPanelProperties Properties { get; set; }

        public DataModel DataModel(Selection selection)
        {
            return GetCurrentPanel().DataModel(selection);
        }

        private ITaskControl GetCurrentPanel()
        {
            // Falls back to the first tab's content when the selected content isn't an
            // ITaskControl. That works only if the first item is a DynamicTabItem; if content is
            // still null, Setup throws inside the try, the error is logged and null is returned.
            var content = TaskPanels.SelectedContent as ITaskControl;
            if (content is null)
            {
                content = (TaskPanels.Items[0] as DynamicTabItem)?.Content as ITaskControl;
            }
            try
            {
                // Setup runs once per view. If it throws, the view is neither marked ready nor
                // recorded, so the next call tries again.
                if (!_initialized.Contains(content))
                {
                    content.Setup();
                    content.IsReady = true;
                    _initialized.Add(content);
                }
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", $"Error in TaskPanel.GetCurrentPanel: {ex.FormatException()}");
            }

            return content;
        }

        #region Entity Specific Methods

        /////////////////////////////////////////////////////////////////////////////////////
        // Utility
        /////////////////////////////////////////////////////////////////////////////////////

        private T DoCreate<T>(Action<T> customise) where T : Entity, IRemotable, IPersistent, new()
        {
            // customise fills in defaults before the editor opens. The new entity is returned only
            // when EditItems returns true; otherwise null is returned and the caller caches and
            // links nothing.
            T result = new T();
            if (customise is not null)
                customise.Invoke(result);

            if (DoEdit<T>(new []{ result }))
                return result;
            return null;
        }
        
        private DynamicDataGrid<T> GetGrid<T>() where T : Entity, IRemotable, IPersistent, new()
        {
            // The grid is made by reflection as DynamicDataGrid<T>, once per type. If that grid is
            // also an ITaskControl, it gets this panel as host.
            if (!_grids.TryGetValue(typeof(T), out var result))
            {
                result = DynamicGridUtils.CreateDynamicGrid(typeof(DynamicDataGrid<>), typeof(T)) as DynamicDataGrid<T>;
                _grids[typeof(T)] = result;
                if (result is ITaskControl control)
                    control.Host = this;
            }

            return result as DynamicDataGrid<T>;
        }
        
        private IEnumerable<T> DoLoad<T>(IEnumerable<TaskModel> models, Columns<T> columns) where T : Entity, IRemotable, IPersistent, new()
        {
            // Task IDs not found by the cache lookup are collected and fetched together in one
            // InList query with the given columns. The fetched entities are added to the cache
            // under their own ID and appended after any found ones.
            List<T> results = new List<T>();
            List<Guid> kanbanids = new List<Guid>();
            
            foreach (var model in models)
            {
                var cached = (object)_entitycache.FirstOrDefault(x => x.Item1.Equals(model.ID) && x.Item2 is T) as T;
                if (cached is not null)
                    results.Add(cached);
                else
                    kanbanids.Add(model.ID);
            }

            if (kanbanids.Any())
            {
                var entityClient = new Client<T>();
                var result = entityClient
                    .Query(
                        Filter<T>.Where(x => x.ID).InList(kanbanids.ToArray()),
                        columns, null)
                    .Rows.Select(x => x.ToObject<T>()).ToList();
            
                foreach (var kanban in result)
                {
                    _entitycache.Add(new Tuple<Guid, Entity>(kanban.ID, kanban));
                }
                
                results.AddRange(result);
            }
            
            return results;
        }
        
        private IEnumerable<TEntity> DoLoad<TEntityKanban, TEntity, TLink>(IEnumerable<TaskModel> models, Columns<TEntity> columns) where TEntityKanban : EntityKanban<TEntity, TLink>, new() where TEntity : Entity, IRemotable, IPersistent, new() where TLink : IEntityLink<TEntity>, new()
        {
            // For linked types this first queries TEntity rows whose own ID equals a task ID. The
            // fallback below then runs one link-table query per task.
            var result = DoLoad(models, columns);

            // Fallback for linked entities: when nothing of TEntity is cached or stored under the
            // task's own ID, find them through the TEntityKanban link table. Each pass adds that
            // task's entities to the result, and every task's entities go into the cache.
            if (!result.Any())
            {
                var linked = new List<TEntity>();
                result = linked;
                foreach (var model in models)
                {
                    var entityClient = new Client<TEntity>();
                    var loaded = entityClient.Load(Filter<TEntity>.Where(x => x.ID).InQuery(
                        Filter<TEntityKanban>.Where(x => x.Kanban.ID).IsEqualTo(model.ID),
                        x => x.Entity.ID
                    ));
                    linked.AddRange(loaded);
                    foreach (var entity in loaded)
                    {
                        _entitycache.Add(new Tuple<Guid, Entity>(model.ID, entity));    
                    }
                }
            }

            return result;
        }
        
        private void DoCache<T>(Guid kanbanid, T entity) where T : Entity
        {
            // Adds an entry only if none exists for the same task, type and entity ID, so repeated
            // creates don't add duplicates.
            if (!_entitycache.Any(x => x.Item1.Equals(kanbanid) && x.Item2 is T && Equals(x.Item2.ID, entity.ID)))
                _entitycache.Add(new Tuple<Guid, Entity>(kanbanid, entity));
        }

        private bool DoEdit<T>(IEnumerable<T> entities, Action<T> action = null) where T : Entity, IRemotable, IPersistent, new()
        {
            // A null or empty sequence returns false without opening the editor. Otherwise action
            // runs on every entity before all of them open together in the type's grid.
            if (entities is null || !entities.Any())
                return false;
            foreach (var entity in entities)
            {
                if(action is not null) action.Invoke(entity);
            }
            return GetGrid<T>().EditItems(entities.ToArray());
        }
        
        private void DoLink<TEntityKanban, TEntity, TLink>(TaskModel model, Guid entityid)
            where TEntityKanban : EntityKanban<TEntity, TLink>, new()
            where TEntity : Entity, IRemotable, IPersistent, new()
            where TLink : IEntityLink<TEntity>, new()
        {
            // The link row and the task lock are saved in parallel on the thread pool. WaitAll
            // blocks until both finish, and a failure in either comes back as an
            // AggregateException.
            Task link = Task.Run(() =>
            {
                var reference = new TEntityKanban();
                reference.Kanban.ID = model.ID;
                var entity = reference.Entity;
                entity.ID = entityid;
                new Client<TEntityKanban>().Save(reference, $"Created from Task {model.Number} - {model.Title}");
            });
            
            Task locker = Task.Run(() =>
            {
                var kanban = LoadKanbans(new[] { model }, Columns.Required<Kanban>().Add(x => x.ID).Add(x => x.Locked)).FirstOrDefault();
                if (kanban is not null)
                {
                    kanban.Locked = true;
                    // The audit note keeps only the last dotted part of the entity name; a name of
                    // A.B.Setout gives "Setout".
                    new Client<Kanban>().Save(kanban, "Locked because of linked " + CoreUtils.EntityName(typeof(TEntity)).Split('.').Last());
                }
            });

            Task.WaitAll(link, locker);
        }

        private static void DoDelete<T>(IList<T> entities, string auditnote) where T : Entity, IRemotable, IPersistent, new()
        {
            // All entities are deleted in one call under one audit note.
            new Client<T>().Delete(entities, auditnote);
        }

        #endregion

        #region Kanban

        /////////////////////////////////////////////////////////////////////////////////////
        // Kanban
        /////////////////////////////////////////////////////////////////////////////////////

        public Kanban CreateKanban(Action<Kanban> customise)
        {
            // Defaults: title "New Task", open, due today, not private, no assignee, managed by
            // the current employee, on the Master job or on none. The priority is the first one
            // marked IsDefault; First throws if no priority is the default. customise runs last
            // and can override any of these.
            var result = DoCreate<Kanban>(kanban =>
            {
                kanban.Title = "New Task";
                kanban.Description = "";
                kanban.Status = KanbanStatus.Open;
                kanban.DueDate = DateTime.Today;
                kanban.Private = false;
                kanban.Job.ID = Master?.ID ?? Guid.Empty;
                kanban.Job.Synchronise(Master ?? new Job());
                kanban.Employee.ID = Guid.Empty; 
                kanban.Manager.ID = App.EmployeeID;
                kanban.Priority.ID = new Client<KanbanPriority>()
                    .Query(Filter<KanbanPriority>.Where(x => x.IsDefault).IsEqualTo(true)).Rows.First().ToObject<KanbanPriorityLink>().ID;
                customise?.Invoke(kanban);
            });
            // A saved task is cached under its own ID, which is also the ID its task model
            // carries.
            if (result is not null) DoCache(result.ID, result);
            return result;
        }

        public IEnumerable<Kanban> LoadKanbans(IEnumerable<TaskModel> models, Columns<Kanban> columns)
        {
            // The caller's Columns object gets these columns added to it, so every caller also
            // loads ID, number, title, notes, summary, completion, due date, and the manager and
            // employee IDs.
            columns.Add(x => x.ID);
            columns.Add(x => x.Number);
            columns.Add(x => x.Title);
            columns.Add(x => x.Notes);
            columns.Add(x => x.Summary);
            columns.Add(x => x.Completed);
            columns.Add(x => x.DueDate);
            
            columns.Add(x => x.Manager.ID);
            columns.Add(x => x.Employee.ID);

            return DoLoad(models, columns);
        }

        public bool EditKanbans(IEnumerable<TaskModel> models, Action<Kanban> customise = null)
        {
            // Loads the columns the Kanban editor needs, then opens them with the optional changes
            // applied.
            var entities = LoadKanbans(models, GetGrid<Kanban>().LoadEditorColumns());
            return DoEdit(entities, customise);
        }

        public void DeleteKanbans(IEnumerable<TaskModel> models, string auditnote)
        {
            // Only IDs are needed to delete, so each task becomes a Kanban with just its ID.
            DoDelete(models.Select(x => new Kanban() {ID = x.ID}).ToList(), auditnote);
        }

        #endregion

        #region PickingList

        public PickingList CreatePickingList(TaskModel model, Action<PickingList> customise)
        {
            // The Master job is set first; customise runs after it and can replace it, as
            // CreatePickingList_Click does with the task's job.
            var result = DoCreate<PickingList>(pickingList =>
            {
                pickingList.Job.ID = Master?.ID ?? Guid.Empty;
                pickingList.Job.Synchronise(Master ?? new Job());
                customise?.Invoke(pickingList);
            });
            if (result is not null)
            {
                // Cached under the task's ID, then linked, and the task is locked.
                DoCache(model.ID, result);
                DoLink<PickingListKanban, PickingList, PickingListLink>(model, result.ID);
            }

            return result;

        }

        public bool EditPickingLists(IEnumerable<TaskModel> models, Action<PickingList> customise = null)
        {
            var entities = DoLoad<PickingListKanban, PickingList, PickingListLink>(models, GetGrid<PickingList>().LoadEditorColumns());
            // When no picking list is linked, this returns false without opening the editor. Edits
            // to setouts, deliveries and purchase orders below follow the same pattern.
            return entities.Any() && DoEdit(entities, customise);
        }

        #endregion

        #region Setout

        public Setout CreateSetout(TaskModel model, Action<Setout> customise)
        {
            // Same order as CreatePickingList: Master job, then customise, then cache and link
            // only when the editor returns a setout.
            var result = DoCreate<Setout>(setout =>
            {
                setout.Job.ID = Master?.ID ?? Guid.Empty;
                setout.Job.Synchronise(Master ?? new Job());
                customise?.Invoke(setout);
            });
            if (result is not null)
            {
                DoCache(model.ID, result);
                DoLink<SetoutKanban, Setout, SetoutLink>(model, result.ID);
            }

            return result;

        }

        public bool EditSetouts(IEnumerable<TaskModel> models, Action<Setout> customise = null)
        {
            var entities = DoLoad<SetoutKanban, Setout, SetoutLink>(models, GetGrid<Setout>().LoadEditorColumns());
            return entities.Any() && DoEdit(entities, customise);
        }

        #endregion

        #region Delivery

        public Delivery CreateDelivery(TaskModel model, Action<Delivery> customise)
        {
            // Same order as CreatePickingList: Master job, then customise, then cache and link
            // only when the editor returns a delivery.
            var result = DoCreate<Delivery>(delivery =>
            {
                delivery.Job.ID = Master?.ID ?? Guid.Empty;
                delivery.Job.Synchronise(Master ?? new Job());
                customise?.Invoke(delivery);
            });
            if (result is not null)
            {
                DoCache(model.ID, result);
                DoLink<DeliveryKanban, Delivery, DeliveryLink>(model, result.ID);
            }

            return result;

        }

        public bool EditDeliveries(IEnumerable<TaskModel> models, Action<Delivery> customise = null)
        {
            var entities = DoLoad<DeliveryKanban, Delivery, DeliveryLink>(models, GetGrid<Delivery>().LoadEditorColumns());
            return entities.Any() && DoEdit(entities, customise);
        }

        #endregion

        #region Order

        public PurchaseOrder CreateOrder(TaskModel model, Action<PurchaseOrder> customise)
        {
            // Unlike the other create methods, no job default is set before customise.
            var result = DoCreate<PurchaseOrder>(order =>
            {
                customise?.Invoke(order);
            });
            if (result is not null)
            {
                DoCache(model.ID, result);
                DoLink<PurchaseOrderKanban, PurchaseOrder, PurchaseOrderLink>(model, result.ID);
            }

            return result;

        }

        public bool EditPurchaseOrders(IEnumerable<TaskModel> models, Action<PurchaseOrder> customise = null)
        {
            var entities = DoLoad<PurchaseOrderKanban, PurchaseOrder, PurchaseOrderLink>(models, GetGrid<PurchaseOrder>().LoadEditorColumns());
            return entities.Any() && DoEdit(entities, customise);
        }

        #endregion

        #region References

        public KanbanReferences[] GetReferences(IEnumerable<TaskModel> models)
        {
            var references  = new List<KanbanReferences>();
            
            // One KanbanReferences is built for each task ID, in the order of the given models.
            var kanbanids = models.Select(x => x.ID).ToArray();

            var query = new MultiQuery();

            AddQuery<PickingListKanban, PickingList, PickingListLink>(query, kanbanids);
            AddQuery<SetoutKanban, Setout, SetoutLink>(query, kanbanids);
            AddQuery<DeliveryKanban, Delivery, DeliveryLink>(query, kanbanids);
            AddQuery<PurchaseOrderKanban, PurchaseOrder, PurchaseOrderLink>(query, kanbanids);
            
            // All four link-table queries are sent together in one MultiQuery call.
            query.Query();

            // Each lookup groups linked entity IDs by task ID, so a task linked to two setouts
            // gets both IDs; a task with no link of a kind gets an empty array.
            var pickingListDict = query.Get<PickingListKanban>().ToLookup<PickingListKanban, Guid, Guid>(x => x.Kanban.ID, x => x.Entity.ID);
            var setoutDict = query.Get<SetoutKanban>().ToLookup<SetoutKanban, Guid, Guid>(x => x.Kanban.ID, x => x.Entity.ID);
            var deliveryDict = query.Get<DeliveryKanban>().ToLookup<DeliveryKanban, Guid, Guid>(x => x.Kanban.ID, x => x.Entity.ID);
            var orderDict = query.Get<PurchaseOrderKanban>().ToLookup<PurchaseOrderKanban, Guid, Guid>(x => x.Kanban.ID, x => x.Entity.ID);
            
            foreach(var id in kanbanids)
            {
                var reference = new KanbanReferences()
                {
                    Kanban = id,
                    PickingLists = pickingListDict.Contains(id) ? pickingListDict[id].ToArray() : Array.Empty<Guid>(),
                    Setouts = setoutDict.Contains(id) ? setoutDict[id].ToArray() : Array.Empty<Guid>(),
                    Deliveries = deliveryDict.Contains(id) ? deliveryDict[id].ToArray() : Array.Empty<Guid>(),
                    Orders = orderDict.Contains(id) ? orderDict[id].ToArray() : Array.Empty<Guid>(),
                };
                
                references.Add(reference);
            }
            
            return references.ToArray();
        }
        
        private static void AddQuery<TEntityKanban, TEntity, TLink>(MultiQuery query, Guid[] taskids) 
            where TEntityKanban : EntityKanban<TEntity, TLink>, new() 
            where TEntity : Entity 
            where TLink : IEntityLink<TEntity>, new()
        {
            // Only links to the given tasks are fetched, and only the two ID columns are read.
            query.Add<TEntityKanban>(Filter<TEntityKanban>.Where(x => x.Kanban.ID).InList(taskids), 
                Columns.None<TEntityKanban>().Add(x => x.Entity.ID)
                    .Add(x => x.Kanban.ID));
        }
        
        private static Guid[] ExtractIDs<TEntityKanban, TEntity, TLink>(MultiQuery query) 
            where TEntityKanban : EntityKanban<TEntity, TLink>, new() 
            where TEntity : Entity 
            where TLink : IEntityLink<TEntity>, new()
        {

            var kanbandata = query.Get<TEntityKanban>();
            kanbandata.ToLookup<TEntityKanban, Guid, Guid>(x => x.Kanban.ID, x => x.Entity.ID);
            
            // Returns the linked entity IDs for one link type, taken from the query result.
            return query.Get<TEntityKanban>().ExtractValues<TEntityKanban, Guid>(x => x.Entity.ID, true).ToArray();
        }

        public bool EditReferences(IEnumerable<TaskModel> models)
        {
            bool success = false;
            // The editor is chosen from the first task's reference type only. The menu enables
            // this item only when all selected tasks share one type. An empty model list throws
            // here.
            var type = GetReferences(models).First().ReferenceType();
            
            if (type == typeof(PickingList))
            {
                success = EditPickingLists(models, pickingList =>
                {
                    // Before the picking lists open, the request text is folded into the notes by
                    // Utility.ProcessNotes and the request is then cleared.
                    pickingList.Notes = Utility.ProcessNotes(pickingList.Notes, pickingList.Request);
                    pickingList.Request = "";
                });
            }
            else if (type == typeof(Setout))
            {
                success = EditSetouts(models);
            }
            else if (type == typeof(Delivery))
            {
                success = EditDeliveries(models);
            }
            else if (type == typeof(PurchaseOrder))
            {
                success = EditPurchaseOrders(models);
            }
            else
            {
                // Tasks with no linked record open in the task editor itself.
                success = EditKanbans(models);
            }

            return success;
        }
        
        #endregion
    }
}
