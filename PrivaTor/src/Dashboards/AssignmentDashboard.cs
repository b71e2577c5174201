/*
 * Shows Assignment records that have a Completed date but no Processed date, colouring each row by
 * how long ago it was completed against the StaleAfterHours setting. Setup adds a per-row menu
 * column, subscribes to the static AssignmentDashboardsNotifier event so any notification reloads
 * this grid, and runs the first load; Shutdown removes that subscription. CreateMenu builds each
 * row's menu from fixed actions that save the row, create linked records, open forms or change the
 * threshold, plus custom script modules that a background query supplies. Many actions finish with
 * Refresh.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;
using ObmeLor.Wpf;
using PRS.Shared;
using PrivaTor.Configuration;
using PrivaTor.WidgetGroups;
using System.Threading.Tasks;
using System.Windows;
using System.ComponentModel;
using System.Threading;
using System.Linq.Expressions;
using System.ComponentModel;


namespace PrivaTor.Dashboards;

public class AssignmentDashboard : DynamicDataGrid<Selnoto.Classes.Assignment>, IDashboardWidget<Maintanence, AssignmentDashboardProperties>
{
    // Holds the change handler so it can be unsubscribed in Shutdown.
    private Action _onAssignmentChangedHandler;

    public void Setup()
    {
        ActionColumns.Add(new DynamicMenuColumn(CreateMenu, GetStatus));
        ColumnsTag = this.GetType().Name;

        // The lambda is kept in a field because -= only detaches the same delegate instance; a new
        // lambda in Shutdown would not match, and the static event would keep this grid reachable.
        _onAssignmentChangedHandler = () => Refresh();
        AssignmentDashboardsNotifier.OnAssignmentChanged += _onAssignmentChangedHandler;

        Refresh(true, true);
    }

    public void Shutdown(CancelEventArgs cancel)
    {
        // The null check makes a repeated Shutdown, or one before Setup, do nothing; clearing the
        // field stops a later call from detaching again.
        if (_onAssignmentChangedHandler != null)
        {
            AssignmentDashboardsNotifier.OnAssignmentChanged -= _onAssignmentChangedHandler;
            _onAssignmentChangedHandler = null;
        }
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.Clear();
        options.SelectColumns = true;
        options.FilterRows = true;
        options.RecordCount = true;
    }

    private DynamicMenuStatus GetStatus(CoreRow row)
    {
        // Every row gets Normal, whatever its data.
        return DynamicMenuStatus.Normal;
    }

    void CreateMenu(DynamicMenuColumn menu, CoreRow row)
    {
        // A null row ends the method before any item is added.
        if (row == null)
            return;

        var assignment = row.ToObject<Assignment>();

        var markprocessedicon = PRS.Shared.Lucide.check_circle;
        var refreshicon = PRS.Shared.Lucide.refresh_cw;
        var createquoteicon = PRS.Shared.Lucide.badge;
        var createtaskicon = PRS.Shared.Lucide.wrench;
        var digitalformsicon = PRS.Shared.Lucide.pdf;

        // The module query runs off the calling thread, and the continuation runs on the scheduler
        // of the current synchronization context. Module items are therefore added whenever the
        // query finishes, not in line with the fixed items below.
        Task.Run(() =>
        {
            // The server filter keeps any Section containing "Assignment", and the local Where
            // narrows it to exact matches. With assignment Number 42, only "Assignment" and
            // "Assignment42" survive; "Assignment42" is the Section that Customise Modules sets.
            return new Client<CustomModule>().Query(
                Filter<CustomModule>.Where(x => x.Section).Contains("Assignment").And(x => x.Visible).IsEqualTo(true)
            ).ToObjects<CustomModule>().Where(m => m.Section == "Assignment" || m.Section == "Assignment" + assignment.Number).ToArray();
        }).ContinueWith((task) =>
        {
            try
            {
                // If the query faulted, task.Result rethrows it as an AggregateException, which
                // the catch below reports as "Error loading modules".
                foreach (var module in task.Result ?? Enumerable.Empty<CustomModule>())
                {
                    menu.AddItem(module.Name, PRS.Shared.Lucide.script, (r) =>
                    {
                        try
                        {
                            var dm = new AssignmentDataModel(assignment);
                            // The data model wraps the assignment captured when the menu was
                            // built, and the grid reloads only when RunCustomModule returns true.
                            if (ScriptDocument.RunCustomModule(dm, new(), module.Script))
                                Refresh();
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show(e.Message);
                        }
                    });
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error loading modules: " + e.Message);
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());

        menu.AddItem("Refresh ", refreshicon, (row) =>
        {
            Refresh();
        });

        menu.AddItem("Mark as Processed", markprocessedicon, (row) =>
        {
            var asgmnt = row.ToObject<Assignment>();
            // A non-MinValue Processed date makes the row fail Reload's filter, so it drops out on
            // the next load. Notify runs every subscribed handler, this grid's own included if
            // Setup ran, so this grid may reload twice.
            asgmnt.Processed = DateTime.Now;
            SaveItem(asgmnt);
            AssignmentDashboardsNotifier.Notify();
            Refresh();
        });

        menu.AddItem("Create Quote", createquoteicon, r =>
        {
            var asgmnt = r.ToObject<Assignment>();
            var quote = new Quote();
            quote.Job.CopyFrom(asgmnt.Job);
            quote.Title = asgmnt.Title;
            if (new QuoteGrid().EditItems(new Quote[] { quote }))
            {
                Refresh();
            }
        });

        menu.AddItem("Create Task", createtaskicon, (row) =>
        {
            try
            {
                var asgmnt = row.ToObject<Assignment>();
                var kanban = new Kanban();
                kanban.Job.CopyFrom(asgmnt.Job);
                kanban.Title = asgmnt.Title;
                kanban.Description = asgmnt.Description;
                kanban.Employee.CopyFrom(asgmnt.Employee);
                // Manager is copied from the assignment's Employee as well, so both links start
                // out as the same employee.
                kanban.Manager.CopyFrom(asgmnt.Employee);
                kanban.Status = KanbanStatus.ToDo;
                if (new KanbanGrid().EditItems(new Kanban[] { kanban }))
                {
                    Refresh();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error creating task:\n\n" + e.Message);
            }
        });

        menu.AddItem("View Digital Forms", digitalformsicon, r =>
        {
            try
            {
                if (r == null) return;
                var asgmnt = r.ToObject<Assignment>();

                var grid = new DynamicEntityFormGrid<Selnoto.Classes.AssignmentForm, Assignment, AssignmentLink>(
                    asgmnt);
                grid.Refresh(true, true);
                grid.Margin = new System.Windows.Thickness(5);
                // Each change in the forms grid reloads this dashboard while the dialog is still
                // open.
                grid.OnChanged += (_, _) => Refresh();

                var window = new ThemableWindow();
                window.Title = $"Digital Forms — Assignment #{asgmnt.Number}";
                window.Width = 900;
                window.Height = 600;
                window.Content = grid;
                window.ShowDialog();
            }
            catch (Exception e)
            {
                MessageBox.Show("Error opening Digital Forms:\n\n" + e.Message);
            }
        });

        menu.AddItem("Set Overdue Threshold", PRS.Shared.Lucide.calendar, r =>
        {
            if (this.Properties == null) return;
            var dialog = new OverdueThresholdDialog(this.Properties.StaleAfterHours);
            // ShowDialog returns true only after OK with valid hours; Cancel or closing the window
            // leaves the threshold unchanged.
            if (dialog.ShowDialog() != true) return;
            this.Properties.StaleAfterHours = dialog.Hours;
            // SaveSettings is raised only if something has subscribed; the Refresh that follows
            // lets GetRowStyle apply the new threshold.
            SaveSettings?.Invoke(this, this.Properties);
            Refresh();
        });

        menu.AddSeparator();

        menu.AddItem("Customise Modules", PRS.Shared.Lucide.script, (row) =>
        {
            var assignment = row.ToObject<Assignment>();
            // Modules saved under this Section match only this assignment's menu query above.
            var customiser = new CustomModuleManager()
            {
                Section = "Assignment" + assignment.Number,
                DataModel = new AssignmentDataModel(assignment)
            };
            customiser.ShowDialog();
        });

        menu.AddSeparator();
    }

    public void Refresh()
    {
        Refresh(false, true);
    }

    protected override void Reload(Filters<Assignment> criteria, Columns<Assignment> columns, ref SortOrder<Assignment> sort, CancellationToken token, Action<CoreTable, Exception> action)
    {
        // DateTime.MinValue stands for "not set", so these filters keep rows that are completed
        // but not yet processed; they are added to the caller's criteria before the base load.
        criteria.Add(Filter<Assignment>.Where(x => x.Completed).IsNotEqualTo(DateTime.MinValue));
        criteria.Add(Filter<Assignment>.Where(x => x.Processed).IsEqualTo(DateTime.MinValue));
        base.Reload(criteria, columns, ref sort, token, action);
    }

    public override DynamicGridColumns GenerateColumns()
    {
        var columns = new DynamicGridColumns<Selnoto.Classes.Assignment>();
        columns.Add(x => x.Number);
        columns.Add(x => x.Job.JobNumber);
        columns.Add(x => x.Title);
        columns.Add(x => x.Description);
        columns.Add(x => x.Completed);
        columns.Add(x => x.Processed);
        return columns;
    }

    protected override DynamicGridStyle GetRowStyle(CoreRow row, DynamicGridStyle style)
    {
        var rowStyle = new DynamicGridRowStyle
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White)
        };

        var completed = row.Get((Assignment c) => c.Completed, true);
        var processed = row.Get((Assignment c) => c.Processed, true);

        // Processed is checked first, so a processed row is green even when it is also stale.
        if (processed != DateTime.MinValue)
        {
            rowStyle.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGreen);
        }
        else if (completed != DateTime.MinValue)
        {
            // When Properties is null the threshold falls back to 24 hours. With 8 hours and
            // Completed at 09:00, the row turns LightSalmon at 17:30 (8.5 h > 8); at exactly 17:00
            // it stays white, because the test is strictly greater.
            var threshold = TimeSpan.FromHours(Properties?.StaleAfterHours ?? 24);
            if (DateTime.Now - completed > threshold)
            {
                rowStyle.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightSalmon);
            }
        }

        return rowStyle;
    }

    public AssignmentDashboardProperties Properties { get; set; }
    public event LoadSettings<AssignmentDashboardProperties> LoadSettings;
    public event SaveSettings<AssignmentDashboardProperties> SaveSettings;
}
