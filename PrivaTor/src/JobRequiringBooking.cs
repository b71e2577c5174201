/*
 * Shows a grid of jobs whose rows are coloured by due date and marked with "R" when the job has a
 * completed but unprocessed assignment. Each reload first runs the base job query, then queries
 * assignments and rebuilds the rebooking flag dictionary before passing the table on. The
 * indicator column reads from that dictionary. A per-row menu lets the user book an assignment,
 * push back the due date, email the customer, create or view Kanban tasks for the job, and run or
 * manage custom scripts. Custom modules load in a background query, and their menu items are added
 * on the UI synchronization context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using PrivaTor.Configuration;
using PrivaTor.Dashboards;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;
using ObmeLor.Wpf;
using PRS.Shared;

namespace PrivaTor
{
    /// <summary>
    /// Has no members; it exists so the widget can satisfy the generic settings parameters of the
    /// dashboard interfaces.
    /// </summary>
    class JobsRequiringBookingsDashboardProperties : IUserConfigurationSettings, IDashboardProperties
    {

    }

    /// <summary>
    /// Places JobsRequiringBookingsWidget in the Projects widget group, using the empty properties
    /// class above.
    /// </summary>
    class JobsRequiringBookingsDashboardElement : DashboardElement<
        JobsRequiringBookingsWidget,
        PrivaTor.WidgetGroups.Projects, JobsRequiringBookingsDashboardProperties>
    {
        public JobsRequiringBookingsDashboardElement()
        {
        }
    }

    class JobsRequiringBookingsWidget : DynamicDataGrid<Job>, ISpecificGrid, IDashboardWidget<WidgetGroups.Projects, JobsRequiringBookingsDashboardProperties>
    {

        /// <summary>
        /// Maps job ID to whether the job needs rebooking. Reload replaces it with a new dictionary
        /// instead of changing it in place, so RebookingIndicator always reads one complete set of
        /// flags.
        /// </summary>
        private Dictionary<Guid, bool> _rebookingFlags = new Dictionary<Guid, bool>();

        public JobsRequiringBookingsWidget()
        {
            HiddenColumns.Add(x => x.Customer.Email);
            HiddenColumns.Add(x => x.Assignments);
            HiddenColumns.Add(x => x.OpenAssignments);

            // The left text column shows "R" for a row when Reload flagged that row's job.
            ActionColumns.Add(
              new DynamicTextColumn(RebookingIndicator)
              {
                  Position = DynamicActionColumnPosition.Left,
                  Width = 50
              });
            ActionColumns.Add(new DynamicMenuColumn(CreateJobMenu) { Position = DynamicActionColumnPosition.Left });
            // Gives the grid a column layout key based on its type name, so its saved columns are
            // kept apart from other Job grids.
            ColumnsTag = GetType().Name;
        }

        /// <summary>
        /// Adds column selection, row filtering and a record count on top of the base grid options.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.SelectColumns = true;
            options.FilterRows = true;
            options.RecordCount = true;
        }

        
        /// <summary>
        /// Wraps one job so a custom module script receives it as a data model named "Job".
        /// </summary>
        public class JobBookingDataModel : DataModel
        {
            public Job Job { get; }

            public JobBookingDataModel(Job jb)
            {
                Job = jb;
            }

            public override string Name => "Job";
        }
        

        /// <summary>
        /// A null row becomes Guid.Empty before the lookup. Any ID that is missing or stored as
        /// false gives an empty cell.
        /// </summary>
        private string RebookingIndicator(CoreRow arg)
        {
            var jobID = arg?.Get<Job, Guid>(x => x.ID, true) ?? Guid.Empty;
            return _rebookingFlags.TryGetValue(jobID, out var needs) && needs ? "R" : "";
        }

        /// <summary>
        /// A Kanban grid that adds a filter to every reload, so it only lists tasks linked to
        /// JobID. JobID has to be set before the first refresh, or that load uses the default empty
        /// ID.
        /// </summary>
        private class JobScopedKanbanGrid : KanbanGrid
        {
            public Guid JobID { get; set; }
            protected override void Reload(Filters<Selnoto.Classes.Kanban> criteria, Columns<Selnoto.Classes.Kanban> columns, ref SortOrder<Selnoto.Classes.Kanban> sort, CancellationToken token, Action<CoreTable, Exception> action)
            {
                criteria.Add(
                    FilterBuilder.IsEqualTo(Filter<Selnoto.Classes.Kanban>.Where(x => x.Job.ID),
                        JobID));
                base.Reload(criteria, columns, ref sort, token, action);
            }
        }


        /// <summary>
        /// Reloads the rows with the same arguments used by every menu action after it changes
        /// data.
        /// </summary>
        public void Refresh()
        {
            Refresh(false, true);
        }

        /// <summary>
        /// Sets the layout key again before the first refresh, which passes true as its first
        /// argument, unlike Refresh().
        /// </summary>
        public void Setup()
        {
            ColumnsTag = GetType().Name;
            Refresh(true, true);
        }


        #region Job Menu Creation
        // Creating the Right Click on Each Row
        private void CreateJobMenu(DynamicMenuColumn menu, CoreRow row)
        {
            // Gives no menu items when there is no row under the pointer.
            if (row is null)
            {
                return;
            }

            var jobObj = row.ToObject<Job>();

            var actionsImage = Lucide.refresh_cw;
            var bookNowImage = Lucide.calendar;
            var delayDueDate = Lucide.mail_open;
            var bookNow = Lucide.check_circle;
            var createTask = Lucide.wrench;
            var showPdf = Lucide.pdf;
            // custom module execute
            Task.Run(() =>
            {
                // Runs away from the UI thread. The server filter takes visible modules whose
                // Section contains "BookingJob", and the Where keeps only exact matches. For job
                // number J100, sections "BookingJob" and "BookingJobJ100" are kept, but
                // "BookingJobJ1000" is dropped.
                var client = new Client<CustomModule>();
                return client.Query(FilterBuilder.IsEqualTo(
                            FilterBuilder.Contains(Filter<CustomModule>.Where(x => x.Section), "BookingJob")
                                .And(x => x.Visible), true)).ToObjects<CustomModule>()
                    .Where(m => m.Section == "BookingJob" || m.Section == "BookingJob" + jobObj.JobNumber).ToArray();
            }).ContinueWith(task =>
            {
                // The continuation runs on the synchronization context that was current when the
                // menu was built, so AddItem and MessageBox run there. If the query fails,
                // task.Result rethrows and the error is reported once instead of adding items.
                try
                {
                    foreach (var module in (task.Result ?? Enumerable.Empty<CustomModule>()))
                    {
                        menu.AddItem(module.Name, Lucide.script, new Action<CoreRow>(r =>
                        {
                            try
                            {
                                // Each module gets its own data model for the job this menu was
                                // built for. The grid reloads only when the script returns true.
                                if (ScriptDocument.RunCustomModule(new JobBookingDataModel(jobObj),
                                        new Dictionary<string, object[]>(), module.Script))
                                {
                                    Refresh();
                                }
                            }
                            catch (Exception actionError)
                            {
                                MessageBox.Show(actionError.Message);
                            }
                        }), null);
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show("Error loading modules: " + e.Message);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());

            menu.AddItem("Refresh ", actionsImage, new Action<CoreRow>(r =>
            { Refresh(); }));

            // The menu adds this group of items synchronously, regardless of when the module query
            // finishes.
            menu.AddItem("Book Now ", bookNow, new Action<CoreRow>(r =>
            {
                var job = r.ToObject<Job>();
                // A new assignment with the row's job already linked, so the editor opens with the
                // job filled in.
                var assignment = new Assignment();
                assignment.Job.CopyFrom(job);

                var editor = new AssignmentGrid();
                if (editor.EditItems(new[] { assignment }, null, false))
                {
                    // If the link has been cleared after the editor returned OK, the job is copied
                    // back and the assignment saved directly, so the booking stays attached to its
                    // job.
                    if (assignment.Job.ID == Guid.Empty)
                    {
                        assignment.Job.CopyFrom(job);
                        var client = new Client<Assignment>();
                        client.Save(assignment, "Re-linked Job after Book Now editor");
                    }
                    // Tells other assignment dashboards to refresh. This widget then reloads so
                    // its rebooking flags match the new assignment.
                    AssignmentDashboardsNotifier.Notify();
                    Refresh();

                }
            }));

            menu.AddItem("Delay due date ", bookNowImage, new Action<CoreRow>(r =>
            {
                var job = r.ToObject<Job>();
                // A small modal window built in code, with the picker set to the job's current
                // expected completion date.
                var dateForm = new Window
                {
                    Title = $"Select New Due Date for Order: {job.JobNumber}",
                    Width = 450,
                    Height = 120,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ResizeMode = ResizeMode.NoResize
                };

                // Stack Panel
                var stackPanel = new StackPanel
                {
                    Margin = new Thickness(10)
                };
                var datePicker = new DatePicker { SelectedDate = job.ExpectedCompletionDate }; // Date Picker

                // OK button sets the new due date and updates the database
                var ConfirmButton = new Button { Content = "OK", Width = 60, Margin = new Thickness(5) };

                // Cancel Button does exactly what expected
                var CancelButton = new Button { Content = "Cancel", Width = 60, Margin = new Thickness(5) };
                var buttonArea = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                buttonArea.Children.Add(ConfirmButton);
                buttonArea.Children.Add(CancelButton);
                stackPanel.Children.Add(datePicker);
                stackPanel.Children.Add(buttonArea);

                dateForm.Content = stackPanel;
                ConfirmButton.Click += (s, e) =>
                {

                    // A cleared picker saves nothing. Otherwise the row's job object is changed in
                    // place and saved through the grid before reloading.
                    if (datePicker.SelectedDate.HasValue)
                    {
                        job.ExpectedCompletionDate = datePicker.SelectedDate.Value;
                        SaveItem(job);
                        Refresh();
                    }
                    // The window closes after OK whether or not a date was chosen.
                    dateForm.Close();
                };
                CancelButton.Click += (s, e) => dateForm.Close();

                dateForm.ShowDialog();
            }));

            menu.AddItem("Send Reminder", delayDueDate, new Action<CoreRow>(r =>
            {
                try
                {
                    var jobobj = r.ToObject<Job>();

                    // Stops with a message when the email is null, empty or whitespace, before any
                    // text is built.
                    if (jobobj.Customer.Email.IsNullOrWhiteSpace())
                    {
                        MessageBox.Show("Customer email is Empty");
                        return;
                    }

                    string subject = $"Job Number - {jobobj.JobNumber}";
                    // The verbatim string keeps its line breaks and leading indentation, so both
                    // end up in the email body.
                    string body = $@"
                        Dear {jobobj.Customer.Name},


                        Job Name: {jobobj.Name}
                        Job Type: {jobobj.ProjectType.Type}
                        Site:{jobobj.SiteAddress}
                        Expected Date: {jobobj.ExpectedCompletionDate}
                        customer email: {jobobj.Customer.Email}
                        ";

                    // Subject and body are percent-encoded so spaces, line breaks and symbols such
                    // as & survive inside the mailto query string.
                    string mailto = $"mailto:{jobobj.Customer.Email}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";


                    // UseShellExecute hands the mailto URI to the system's default mail handler
                    // instead of trying to start it as an executable. Any failure is shown in
                    // full.
                    var psi = new ProcessStartInfo
                    {
                        FileName = mailto,
                        UseShellExecute = true
                    };

                    Process.Start(psi);

                }
                catch (Exception error)
                {
                    MessageBox.Show(error.ToString());
                }
            }));
            // create task
            menu.AddItem("Create Task", createTask, new Action<CoreRow>(r =>
            {
                var job = r.ToObject<Job>();

                // create a pre-linked Kanban and open the task grid
                var task = new Selnoto.Classes.Kanban();
                task.Job.CopyFrom(job);              // link Job by ID
                task.Title = $"Task for Job {job.JobNumber}";
                // New tasks start in the to-do state.
                task.Status = KanbanStatus.toDo;

                // The editor returns true only when the user confirms, and only then is the link
                // checked and the widget reloaded.
                var ok = new KanbanGrid().EditItems(new[] { task });
                if (ok)
                {
                    // fallback in case something re-hydrated the object and cleared the link
                    if (task.Job.ID == Guid.Empty)
                    {
                        // Applies the same relinking rule as Book Now, saving the task directly if
                        // its job link is empty after editing.
                        task.Job.CopyFrom(job);
                        var tClient = new Client<Selnoto.Classes.Kanban>();
                        tClient.Save(task, "Re-linked Job after Create Task editor");
                    }

                    Refresh();
                }
            }));

            menu.AddItem("View Tasks", showPdf, new Action<CoreRow>(r =>
            {
                var job = r.ToObject<Job>();

                var grid = new JobScopedKanbanGrid { JobID = job.ID };   // filter before Setup/Refresh
                grid.Refresh(true, true);
                grid.Margin = new Thickness(5);

                // Hosts the job-filtered grid in its own window. ShowDialog blocks until it
                // closes, so the refresh that follows sees any task changes.
                var win = new ThemableWindow
                {
                    Title = $"Tasks — Job {job.JobNumber}",
                    Width = 1000,
                    Height = 600,
                    Content = grid
                };

                win.ShowDialog();
                Refresh(); // refresh this widget when the tasks window closes
            }));

            menu.AddSeparator();
            menu.AddItem("Customise Modules", Lucide.script, r =>
            {
                var job = r.ToObject<Job>();
                // The section name includes the job number, so modules managed here are scoped to
                // one job. The menu above shows them only for the job whose number matches the
                // section.
                var window = new CustomModuleManager() { Section = "BookingJob" + job.JobNumber , DataModel = new JobBookingDataModel(job)};
                // Runs as a modal dialog, and this widget is not reloaded afterwards.
                window.ShowDialog();
            });

            menu.AddSeparator();
        }
        #endregion
        #region Columns

        /// <summary>
        /// ID is added to the requested columns so the indicator column and menu actions can always
        /// read each row's job ID.
        /// </summary>
        protected override void Reload(Filters<Job> criteria, Columns<Job> columns, ref SortOrder<Job> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            columns.Add(x => x.ID); 

            // The callback wraps the caller's one, so flags are in place before the table reaches
            // the grid.
            base.Reload(criteria, columns, ref sort, token, (table, error) =>
            {
                // A failed or empty job load leaves this dictionary empty, which clears every "R"
                // marker.
                var flags = new Dictionary<Guid, bool>();

                if (table is not null && error is null)
                {
                    var client = new Client<Assignment>();
                    // Selects assignments with a Completed date set and Processed still at
                    // DateTime.MinValue, loading only Job.ID. It does not filter by the jobs
                    // currently in the table.
                    var assignments = client.Query(
                        FilterBuilder.IsEqualTo(
                            FilterBuilder.IsNotEqualTo(Filter<Assignment>.Where(x => x.Completed), DateTime.MinValue)
                                 .And(x => x.Processed), DateTime.MinValue),
                        Columns.None<Assignment>().Add(x => x.Job.ID)
                    ).ToObjects<Assignment>();

                    // Several matching assignments for one job all write the same true value, so
                    // duplicates are harmless.
                    foreach (var a in assignments)
                        flags[a.Job.ID] = true;   // job has at least one completed & unprocessed booking
                }

                _rebookingFlags = flags;
                action(table, error);
            });
        }

        public override DynamicGridColumns GenerateColumns()
        {
            // The default visible columns. Other Job properties can still be added through column
            // selection.
            var columns = new DynamicGridColumns<Job>();
          
            columns.Add(x => x.JobNumber);
            columns.Add(x => x.ProjectType.Type);
            columns.Add(x => x.SiteAddress.City);
            columns.Add(x => x.LabourHours);
            columns.Add(x => x.ExpectedCompletionDate);
            return columns;
        }
        #endregion
        // Row Color coding
        protected override DynamicGridStyle GetRowStyle(CoreRow row, DynamicGridStyle style)
        {
            var rowStyle = new DynamicGridRowStyle { Background = new SolidColorBrush(Colors.Transparent) };
            // Compares the full stored DateTime with midnight today. A date earlier than today, or
            // an unset DateTime.MinValue, is salmon. A later value, including a time later than
            // midnight today, is green. Only a value exactly equal to midnight today is blue.
            var expectedDue = row.Get<Job, DateTime>(c => c.ExpectedCompletionDate, true);

            if (DateTime.Today > expectedDue)
            {
                rowStyle.Background = new SolidColorBrush(Colors.LightSalmon); // Overdue Jobs
            }
            else if(DateTime.Today < expectedDue )
            {
                rowStyle.Background = new SolidColorBrush(Colors.LightGreen); // NOT due Jobs
            }
            else
            {
                rowStyle.Background = new SolidColorBrush(Colors.LightSkyBlue); // due today Jobs
            }

            return rowStyle;
        }

        #region ICorePanel members
        /// <summary>
        /// Members required by IDashboardWidget. This widget neither reads nor writes any settings
        /// itself.
        /// </summary>
        public JobsRequiringBookingsDashboardProperties Properties { get; set; }
        public event LoadSettings<JobsRequiringBookingsDashboardProperties> LoadSettings;
        public event SaveSettings<JobsRequiringBookingsDashboardProperties> SaveSettings;
        /// <summary>
        /// Does nothing, so shutdown is never cancelled here.
        /// </summary>
        public void Shutdown(CancelEventArgs cancel)
        {
        }
        #endregion
    }
}
