/*
 * Lists digital form instances across every form-instance type not in ExcludedTypes, keeping those
 * completed on or after StartDate and not cancelled, as one grid of DigitalFormDockModel rows.
 * Reload sends one query per type in a single batch and copies each result through the shared
 * field map, stamping every row with the type it came from. Each row's context menu is built by
 * MenuBuild, which closes MenuBuildGeneric over that row's form, entity and link types. The menu
 * offers viewing the parent entity, custom modules, the processed flag, job and scope linking, and
 * printing. Double-clicking opens the full form for editing, and rows with a processed date are
 * drawn grey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;
using ObmeLor.WPF;
using ObmeLor.Wpf.Reports;

using Selnoto.Classes;

using PRS.Shared;

using PrivaTor.Configuration;

using Syncfusion.Data;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor;

public class DigitalFormDockGrid : DynamicGrid<DigitalFormDockModel>
{
    /// <summary>
    /// Copies interface properties onto model properties when Reload loads each result table; every
    /// source path here is also requested as a column in Reload, so a new mapping needs a matching
    /// column there.
    /// </summary>
    private static readonly CoreFieldMap<IDigitalFormInstance, DigitalFormDockModel> _mappings =
        new CoreFieldMap<IDigitalFormInstance, DigitalFormDockModel>()
        .Add(x => x.ID, x => x.ID)
        .Add(x => x.Form.ID, x => x.FormID)
        .Add(x => x.Number, x => x.Number)
        .Add(x => x.Description, x => x.FormName)
        .Add(x => x.FormCompleted, x => x.Completed)
        .Add(x => x.FormCompletedBy.UserID, x => x.CompletedBy)
        .Add(x => x.FormProcessed, x => x.Processed)
        .Add(x => x.Parent.ID, x => x.ParentID);

    /// <summary>
    /// Icon per form type, used by the image column, by its filter choices and by the View menu
    /// item; a form type missing here gets no icon and is not offered in the filter.
    /// </summary>
    public static readonly Dictionary<Type, ImageSource> Images = new Dictionary<Type, ImageSource>
    {
        { typeof(AssignmentForm), Lucide.calendar_days },
        { typeof(KanbanForm), Lucide.clipboard_list },
        { typeof(JobForm), Lucide.folder_kanban },
        { typeof(JobITPForm), Lucide.clipboard_check },
        { typeof(EmployeeForm), Lucide.users },
        { typeof(LeaveRequestForm), Lucide.plane_takeoff },
        { typeof(ManufacturingPacketStage), Lucide.factory },
        { typeof(TimeSheetForm), Lucide.clock },
        { typeof(PurchaseOrderItemForm), Lucide.shopping_cart },
        { typeof(DeliveryForm), Lucide.truck },
    };

    /// <summary>
    /// Types dropped from the set Reload queries; the list itself can be changed by callers, and
    /// Reload reads it each time it runs.
    /// </summary>
    public List<Type> ExcludedTypes { get; private set; }

    /// <summary>
    /// Lower bound on FormCompleted in Reload's per-type filter, read each time Reload runs.
    /// </summary>
    public DateTime StartDate { get; set; }

    public DigitalFormDockGrid()
    {
        StartDate = DateTime.Today;

        ExcludedTypes = new List<Type>();

        // The filter lists every type in Images, labelled with the last dot-separated part of its
        // entity name passed through SplitCamelCase, and matches rows by FormType.
        ActionColumns.Add(new DynamicImageColumn(
            TypeImage,
            null) { Position = DynamicActionColumnPosition.Left, GetFilter = () => new StaticColumnFilter<Type>(FormType, Images.Keys.Select(x => new Tuple<string, Type>(CoreUtils.SplitCamelCase(CoreUtils.EntityName(x).Split('.').Last()), x)).ToArray()) });

        // Menus are built lazily per row by MenuBuild; MenuStatus hides the column for a null row.
        ActionColumns.Add(new DynamicMenuColumn(MenuBuild, MenuStatus) { Position = DynamicActionColumnPosition.Right });
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        // Clears every option and turns on only row filtering, so of these options the grid
        // exposes just the filter row.
        options.Clear();
        options.FilterRows = true;
    }

    protected override DynamicGridStyle GetRowStyle(CoreRow row, DynamicGridStyle style)
    {
        var baseStyle = base.GetRowStyle(row, style);

        // Any non-empty processed date marks the row as processed, and it is drawn light grey on
        // top of the base style.
        if (!CoreUtils.IsEmpty(row.Get<DigitalFormDockModel, DateTime>(x => x.Processed, true)))
        {
            return new DynamicGridRowStyle(baseStyle)
            {
                Background = new SolidColorBrush(Colors.LightGray),
            };
        }

        return baseStyle;
    }

    /// <summary>
    /// Supplies the value the image column's filter compares against the Images keys.
    /// </summary>
    private Type FormType(CoreRow row)
    {
        return row.Get<DigitalFormDockModel, Type>(x => x.FormType, true);
    }

    /// <summary>
    /// Returns null for a null row or for a form type with no entry in Images.
    /// </summary>
    private ImageSource TypeImage(CoreRow arg)
    {
        if (arg == null) return null;

        var type = arg.Get<DigitalFormDockModel, Type>(x => x.FormType, true);

        return Images.GetValueOrDefault(type);
    }

    #region Menu Builder

    /// <summary>
    /// Cached open generic method; MenuBuild closes it at runtime because the row's types are only
    /// known as Type values.
    /// </summary>
    private static readonly MethodInfo MenuBuildGenericMethod = typeof(DigitalFormDockGrid).GetMethod(
            nameof(MenuBuildGeneric),
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public
        );

    /// <summary>
    /// Builds one row's menu in this order: View, custom modules (filled in asynchronously), the
    /// processed toggle, job or scope items, Customise Modules and Print. The report model is
    /// filtered to this one instance and form, and is shared by the module scripts, the module
    /// manager and the print menu.
    /// </summary>
    private void MenuBuildGeneric<TEntityForm, TEntity, TEntityLink>(ContextMenu menu, DigitalFormDockModel formModel)
        where TEntityForm : Entity, IRemotable, IPersistent, IDigitalFormInstance<TEntityLink>, new()
        where TEntity : Entity, IRemotable, IPersistent, new()
        where TEntityLink : IEntityLink<TEntity>, new()
    {

        var filter = FilterBuilder.IsEqualTo<TEntityForm, Guid>(x => x.ID, formModel.ID);

        var report = new DigitalFormReportDataModel<TEntityForm>(filter, formModel.FormID);
        // The View item is only added when the user may view the parent entity type.
        if (Security.CanView<TEntity>())
        {
            menu.AddItem(
                $"View {typeof(TEntity).Name}",
                Images.GetValueOrDefault(typeof(TEntityForm)),
                formModel,
                ViewEntity_Click<TEntity>
            );
        }

        // Finds visible modules whose DataModel is the report name and whose Section is this
        // form's ID, off the UI thread so the menu can open before they arrive.
        var customModuleTask = Task.Run(() => new Client<CustomModule>().Query(FilterBuilder.IsEqualTo<CustomModule, bool>(FilterBuilder.IsEqualTo<CustomModule, string>(FilterBuilder.IsEqualTo<CustomModule, string>(Filter<CustomModule>.Where(x => x.DataModel), report.Name).And(x => x.Section), formModel.FormID.ToString()).And(x => x.Visible), true)).ToObjects<CustomModule>());

        // Kept so it can be removed again if no modules come back; it may be null when no
        // separator was needed.
        var modulesSeparator = menu.AddSeparatorIfNeeded();

        // A disabled placeholder that marks where the modules will be inserted.
        var modulesItem = menu.AddItem("Loading...", null, null, false);

        // The continuation changes menu items, so it runs on the synchronization context current
        // while the menu is built; that requires this method to run on the UI thread.
        customModuleTask.ContinueWith(
            task =>
            {
                try
                {
                    // The index is read before the placeholder is removed, so the modules take its
                    // slot; incrementing it below keeps them in query order.
                    var index = menu.Items.IndexOf(modulesItem);
                    menu.Items.Remove(modulesItem);

                    var anyExist = false;
                    // If the query failed, task.Result throws an AggregateException, which the
                    // outer catch logs and shows.
                    foreach (var module in task.Result)
                    {
                        anyExist = true;

                        menu.AddItem(
                            module.Name,
                            Lucide.pencil,
                            () =>
                            {
                                try
                                {
                                    // A module only triggers a refresh when the script run returns
                                    // true; module items are enabled only while the form is
                                    // unprocessed.
                                    if (ScriptDocument.RunCustomModule(report, new Dictionary<string, Object[]>(), module.Script))
                                        Refresh(false, true);
                                }
                                catch (CompileException e)
                                {
                                    // Compile errors show only their message; any other failure
                                    // shows the fully formatted exception.
                                    MessageBox.Show(e.Message);
                                }
                                catch (Exception e)
                                {
                                    MessageBox.Show(e.FormatException());
                                }
                            },
                            CoreUtils.IsEmpty(formModel.Processed),
                            index
                        );

                        index++;
                    }

                    // With no modules and a separator that was added, the separator is removed so
                    // the menu has no empty section.
                    if (!anyExist && modulesSeparator != null)
                        menu.Items.Remove(modulesSeparator);
                }
                catch (Exception e)
                {
                    Logger.Send(LogType.Error, ClientFactory.UserID, "Error in digital form dock while loading custom modules: " + e.FormatException());
                    MessageBox.Show("Error: " + e.Message, "Error");
                }
            },
            TaskScheduler.FromCurrentSynchronizationContext()
        );

        menu.AddSeparator();

        // Only one of the two processed items is offered, depending on whether the row already has
        // a processed date.
        if (CoreUtils.IsEmpty(formModel.Processed))
        {
            menu.AddItem("Mark as Processed", Lucide.lock_,
                () =>
                {
                    // The stub holds only the ID and the current processed date; committing before
                    // the new value is assigned leaves the processed date as the pending change
                    // that Client.Save sends.
                    var toSave = new TEntityForm() { FormProcessed = formModel.Processed }.SetID(formModel.ID);
                    toSave.CommitChanges();

                    toSave.FormProcessed = DateTime.Now;

                    using (new WaitCursor())
                    {
                        Client.Save(toSave, "Marked As Processed");

                        Refresh(false, true);
                    }
                }
            );
        }
        else
        {
            menu.AddItem("Clear Processed Flag", Lucide.lock_open,
                () =>
                {
                    var toSave = new TEntityForm() { FormProcessed = formModel.Processed }.SetID(formModel.ID);
                    toSave.CommitChanges();

                    // DateTime.MinValue is written as "no date", the same value Reload's filter
                    // uses for an uncancelled form.
                    toSave.FormProcessed = DateTime.MinValue;

                    using (new WaitCursor())
                    {
                        Client.Save(toSave, "Processed Flag Cleared");

                        Refresh(false, true);
                    }
                }
            );
        }

        // SetJob_Click and SetJobScope_Click require IJobScopedItem, which TEntity is not
        // constrained to here, so they are closed by reflection over TEntity and bound as
        // delegates instead of being called directly.
        if (CoreUtils.HasInterface<IJobScopedItem>(typeof(TEntity)))
        {
            menu.AddSeparatorIfNeeded();

            menu.AddItem(
                "Set Job",
                Lucide.folder_kanban,
                formModel,
                SetJob_ClickMethod.MakeGenericMethod(typeof(TEntity)).CreateDelegate<Action<DigitalFormDockModel>>());

            menu.AddItem(
                "Set Job Scope",
                Lucide.pencil_ruler,
                formModel,
                SetJobScope_ClickMethod.MakeGenericMethod(typeof(TEntity)).CreateDelegate<Action<DigitalFormDockModel>>());
        }
        else if (typeof(TEntity) == typeof(Job) && typeof(TEntityForm) == typeof(JobForm))
        {
            // For a JobForm on a Job, scopes of the parent job become sub-items; the parent item's
            // own action does nothing, so only the sub-items act.
            menu.AddSeparatorIfNeeded();

            var scopeItem = menu.AddItem(
                "Set Job Scope", Lucide.pencil_ruler,
                formModel, (DigitalFormDockModel dockModel) =>
                {
                });

            // Queried synchronously while the menu is built, by the parent job's ID taken from
            // ParentID.
            var scopes = Client.Query<JobScope>(
                FilterBuilder.IsEqualTo<JobScope, Guid>(x => x.Job.ID, formModel.ParentID),
                Columns.None<JobScope>()
                    .Add(x => x.ID)
                    .Add(x => x.Number)
                    .Add(x => x.Description)).ToObjects<JobScope>();

            foreach (var scope in scopes)
            {
                // DataContext carries the row model and Tag carries the scope;
                // SetJobScopeFromMenu_Click reads both back.
                var scopeSubItem = new MenuItem()
                {
                    Header = scope.Number + ": " + scope.Description,
                    DataContext = formModel,
                    Tag = scope,
                };

                scopeSubItem.Click += SetJobScopeFromMenu_Click;
                scopeItem.Items.Add(scopeSubItem);
            }

            // The separator is only added after at least one scope, so "Create New Scope" stands
            // alone otherwise.
            if (scopes.Any())
                scopeItem.Items.Add(new Separator());

            var scopeSubButton = new MenuItem()
            {
                Header = "Create New Scope",
                DataContext = formModel,
            };
            scopeSubButton.Click += CreateJobScopeFromMenu_Click;
            scopeItem.Items.Add(scopeSubButton);
        }

        // The manager uses the same section and data model as the module query above, so modules
        // saved there match that query when a menu is next built.
        if (Security.IsAllowed<CanCustomiseModules>())
        {
            menu.AddSeparatorIfNeeded();

            menu.AddItem("Customise Modules", Lucide.script, () =>
            {
                var window = new CustomModuleManager
                {
                    Section = formModel.FormID.ToString(),
                    DataModel = report
                };
                window.ShowDialog();
            });
        }

        if (Security.IsAllowed<CanPrintReports>())
        {
            menu.AddSeparatorIfNeeded();
            // The print submenu lists reports for this form's ID as section, and allows designing
            // only with CanDesignReports.
            ReportUtils.PopulateMenu(menu.AddItem("Print", Lucide.printer), formModel.FormID.ToString(), report, Security.IsAllowed<CanDesignReports>());
        }
    }

    /// <summary>
    /// Reloads the JobForm with its required columns, points its scope link at scopeid and saves;
    /// First throws if no form matches the ID.
    /// </summary>
    private static void UpdateScopeID(DigitalFormDockModel formModel, Guid scopeid)
    {
        var form = Client.Query<JobForm>(
            FilterBuilder.IsEqualTo<JobForm, Guid>(x => x.ID, formModel.ID),
            Columns.Required<JobForm>()).ToObjects<JobForm>().First();
        form.JobScope.ID = scopeid;
        Client.Save(form, "Linked scope set by user from Digital forms dock.");
    }

    /// <summary>
    /// The new scope belongs to the form's parent job and takes the form name as its description;
    /// the form is only linked if the editor returns true, using the ID and Number the scope has at
    /// that point.
    /// </summary>
    private void CreateJobScopeFromMenu_Click(object sender, RoutedEventArgs e)
    {
        var formModel = (sender as MenuItem)?.DataContext as DigitalFormDockModel;
        if (formModel == null) return;

        var scope = new JobScope
        {
            Job = { ID = formModel.ParentID },
            Description = formModel.FormName,
            Type = JobScopeType.Scope,
        };

        if (new DynamicDataGrid<JobScope>().EditItems(new[] { scope }))
        {
            UpdateScopeID(formModel, scope.ID);
            MessageBox.Show($"Form has been assigned to scope {scope.Number}.");
        }
    }

    /// <summary>
    /// Any missing piece of the menu item built in MenuBuildGeneric makes this return without
    /// saving.
    /// </summary>
    private void SetJobScopeFromMenu_Click(object sender, RoutedEventArgs e)
    {
        var item = sender as MenuItem;
        if (item == null) return;

        var formModel = item.DataContext as DigitalFormDockModel;
        if (formModel == null) return;

        var scope = item.Tag as JobScope;
        if (scope == null) return;

        UpdateScopeID(formModel, scope.ID);
        MessageBox.Show("Form has been assigned to scope " + scope.Number + ".");
    }

    /// <summary>
    /// Loads the form's parent entity with the columns its editor needs and opens it in a grid of
    /// that type; First throws if the parent no longer exists.
    /// </summary>
    private static void ViewEntity_Click<TEntity>(DigitalFormDockModel model)
        where TEntity : Entity, IRemotable, IPersistent, new()
    {
        var entity = Client.Query<TEntity>(
            FilterBuilder.IsEqualTo<TEntity, Guid>(
                x => x.ID,
                model.ParentID),
            DynamicGridUtils.LoadEditorColumns<TEntity>(Columns.None<TEntity>())
            ).ToObjects<TEntity>().First();

        var grid = DynamicGridUtils.CreateDynamicGrid(typeof(DynamicGrid<>), typeof(TEntity)) as DynamicGrid<TEntity>;
        grid.EditItems(new[] { entity });
    }

    private static void SetJobScopeFromJob_Click(DigitalFormDockModel formModel)
    {
        var form = Client.Query<JobForm>(
            FilterBuilder.IsEqualTo<JobForm, Guid>(x => x.ID, formModel.ID),
            LookupFactory.DefineLookupFilterColumns<JobForm, JobScope, JobScopeLink>(x => x.JobScope)
                .Add(x => x.ID)
                .Add(x => x.Parent.ID)
            ).ToObjects<JobForm>().First();

        var job = Client.Query<Job>(
            FilterBuilder.IsEqualTo<Job, Guid>(
                x => x.ID,
                form.Parent.ID),
            LookupFactory.DefineChildFilterColumns<Job, JobScope>()
            ).ToObjects<Job>().First();

        var picker = new MultiSelectDialog<JobScope>(
            new Filters<JobScope>()
                .Add(
                    LookupFactory.DefineChildFilter<Job, JobScope>(new[] { job }))
                .Add(
                    FilterBuilder.IsEqualTo<JobScope, Guid>(
                        x => x.Job.ID,
                        form.Parent.ID))
                .Combine(),
            Columns.None<JobScope>()
                .Add(x => x.ID)
                .Add(x => x.Number),
            false);

        if (!picker.ShowDialog()) return;

        var scope = picker.Data().ToObjects<JobScope>().First();
        form.JobScope.ID = scope.ID;
        Client.Save(form, "Linked scope set by user from Digital forms dock.");
        MessageBox.Show("Form has been assigned to scope " + scope.Number + ".");
    }

    /// <summary>
    /// Cached open generic static method, closed over the entity type in MenuBuildGeneric.
    /// </summary>
    private static readonly MethodInfo SetJobScope_ClickMethod = typeof(DigitalFormDockGrid).GetMethod(
            nameof(SetJobScope_Click),
            BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public
        );

    /// <summary>
    /// Loads the parent entity with its job and current scope, refuses when no job is set, then
    /// lets the user pick one scope of that job and saves the first one picked.
    /// </summary>
    private static void SetJobScope_Click<TEntity>(DigitalFormDockModel formModel)
        where TEntity : Entity, IJobScopedItem, IRemotable, IPersistent, new()
    {
        var filter = FilterBuilder.IsEqualTo<TEntity, Guid>(x => x.ID, formModel.ParentID);

        var entity = Client.Query<TEntity>(
            filter,
            LookupFactory.DefineLookupFilterColumns<TEntity, JobScope, JobScopeLink>(x => x.JobScope)
                .Add(x => x.ID)
                .Add(x => x.Job.ID)
                .Add(x => x.JobScope.ID)
                .Add(x => x.JobScope.Number)
        ).ToObjects<TEntity>().First();

        // A scope picker needs a job to limit the scopes to, so an entity with an empty job ID
        // stops here.
        if (entity.Job.ID == Guid.Empty)
        {
            MessageBox.Show($"{typeof(TEntity).Name} is not linked to a job. Please select a job first.");
            return;
        }

        var picker = new MultiSelectDialog<JobScope>(
                    new Filters<JobScope>()
                .Add(
                    LookupFactory.DefineLookupFilter<TEntity, JobScope, JobScopeLink>(x => x.JobScope, new[] { entity })
                )
                .Add(
                    FilterBuilder.IsEqualTo<JobScope, Guid>(
                        x => x.Job.ID,
                        entity.Job.ID))
                .Combine(),
            Columns.None<JobScope>()
                .Add(x => x.ID)
                .Add(x => x.Number),
            false);

        // The dialog opens filtered to Number equal to the current scope's number; cancelling
        // leaves the entity untouched.
        if (!picker.ShowDialog("Number", entity.JobScope.Number, FilterType.Equals)) return;

        var scope = picker.Data().ToObjects<JobScope>().First();
        entity.JobScope.ID = scope.ID;
        Client.Save(entity, "Linked scope set by user from Digital forms dock.");
        MessageBox.Show($"{typeof(TEntity).Name} has been assigned to scope {scope.Number}.");
    }

    /// <summary>
    /// Cached open generic static method, closed over the entity type in MenuBuildGeneric.
    /// </summary>
    private static readonly MethodInfo SetJob_ClickMethod = typeof(DigitalFormDockGrid).GetMethod(
            nameof(SetJob_Click),
            BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public
        );

    /// <summary>
    /// Picks a job for the form's parent entity, opening the picker filtered to the current job
    /// number, and saves the first job picked.
    /// </summary>
    private static void SetJob_Click<TEntity>(DigitalFormDockModel formModel)
        where TEntity : Entity, IJobScopedItem, IRemotable, IPersistent, new()
    {
        var filter = FilterBuilder.IsEqualTo<TEntity, Guid>(x => x.ID, formModel.ParentID);

        var entity = Client.Query<TEntity>(
            filter,
            LookupFactory.DefineLookupFilterColumns<TEntity, Job, JobLink>(x => x.Job)
                .Add(x => x.ID)
                .Add(x => x.Job.ID)
                .Add(x => x.Job.JobNumber)
        ).ToObjects<TEntity>().First();

        var picker = new MultiSelectDialog<Job>(
            LookupFactory.DefineLookupFilter<TEntity, Job, JobLink>(x => x.Job, new[] { entity }),
            Columns.None<Job>()
                .Add(x => x.DefaultScope.ID)
                .Add(x => x.JobNumber),
            false);

        if (!picker.ShowDialog("JobNumber", entity.Job.JobNumber, FilterType.Equals)) return;

        var job = picker.Data().ToObjects<Job>().First();
        // Synchronise copies the picked job's loaded columns, its default scope ID and job number,
        // into the link before the save.
        entity.Job.ID = job.ID;
        entity.Job.Synchronise(job);
        Client.Save(entity, "Linked job set by user from Digital forms dock.");
        MessageBox.Show($"{typeof(TEntity).Name} has been assigned to job {job.JobNumber}.");
    }

    /// <summary>
    /// Resolves the link and entity types from the row's form type and passes them in the order
    /// MenuBuildGeneric declares them: form, entity, link. Exceptions thrown inside arrive wrapped
    /// by MethodInfo.Invoke.
    /// </summary>
    private void MenuBuild(DynamicMenuColumn column, CoreRow row)
    {
        if (row == null) return;
        var formModel = row.ToObject<DigitalFormDockModel>();
        var type = DFUtils.FormEntityLinkType(formModel.FormType);
        var entityType = DFUtils.FormEntityType(formModel.FormType);

        MenuBuildGenericMethod.MakeGenericMethod(formModel.FormType, entityType, type).Invoke(this, new object[] { column.GetMenu(), formModel });
    }

    private DynamicMenuStatus MenuStatus(CoreRow row)
    {
        if (row == null) return DynamicMenuStatus.Hidden;
        return DynamicMenuStatus.Enabled;
    }

    #endregion

    /// <summary>
    /// Ignores the grid's criteria, columns and sort and builds its own query per type;
    /// type.ToString() keys both the query definitions and the result lookup, and Except yields
    /// distinct types, so the keys cannot collide.
    /// </summary>
    protected override void Reload(Filters<DigitalFormDockModel> criteria, Columns<DigitalFormDockModel> columns,
        ref SortOrder<DigitalFormDockModel> sort, CancellationToken token,
        Action<CoreTable, Exception> action)
    {
        Dictionary<string, IQueryDef> queryDefs = new Dictionary<string, IQueryDef>();

        var types = DFUtils.GetFormInstanceTypes().Except(ExcludedTypes).ToList();

        foreach (var type in types)
        {
            // With StartDate at today this keeps forms completed today or later whose cancelled
            // date is still DateTime.MinValue.
            var filter = Filter.Create<IDigitalFormInstance>(type, x => x.FormCompleted).IsGreaterThanOrEqualTo(StartDate)
                .And<IDigitalFormInstance>(x => x.FormCancelled).IsEqualTo(DateTime.MinValue);

            var formColumns = Columns.Create<IDigitalFormInstance>(type)
                .Add<IDigitalFormInstance>(c => c.ID)
                .Add<IDigitalFormInstance>(c => c.Parent.ID)
                .Add<IDigitalFormInstance>(c => c.Form.ID)
                .Add<IDigitalFormInstance>(c => c.Number)
                .Add<IDigitalFormInstance>(c => c.Description)
                .Add<IDigitalFormInstance>(c => c.FormCompleted)
                .Add<IDigitalFormInstance>(c => c.FormCompletedBy.UserID)
                .Add<IDigitalFormInstance>(c => c.FormProcessed);

            // Each type is sorted newest first, but the tables are appended one type after
            // another, so the combined rows are not sorted by date across types.
            var sortOrder = SortOrder.Create<IDigitalFormInstance>(type, x => x.FormCompleted, SortDirection.Descending);

            queryDefs.Add(type.ToString(), new QueryDef(type) { Filter = filter, Columns = formColumns, SortOrder = sortOrder });
        }

        Client.QueryMultiple((results, e) =>
        {
            // On failure the error is logged and shown here and action is not invoked; with
            // neither results nor an error, nothing happens.
            if (results != null)
            {
                var table = new CoreTable();

                table.LoadColumns(typeof(DigitalFormDockModel));

                foreach (var type in types)
                    table.LoadFrom<IDigitalFormInstance, DigitalFormDockModel>(results[type.ToString()], _mappings, r => r.Set<DigitalFormDockModel, Type>(x => x.FormType, type));

                action.Invoke(table, null);
            }
            else if (e != null)
            {
                Logger.Send(LogType.Error, ClientFactory.UserID, e.FormatException());
                MessageBox.Show("Error: " + e.Message);
            }
        }, queryDefs);
    }

    public override DigitalFormDockModel LoadItem(CoreRow row)
    {
        return row.ToObject<DigitalFormDockModel>();
    }

    public override void SaveItem(DigitalFormDockModel item)
    {

    }

    public override void DeleteItems(params CoreRow[] rows)
    {

    }

    protected override void DoDoubleClick(object sender, DynamicGridCellClickEventArgs args)
    {
        // The base handler runs first; the form is then loaded in full from the first selected
        // row.
        base.DoDoubleClick(sender, args);

        var row = SelectedRows.FirstOrDefault();
        if (row == null) return;

        var id = row.Get<DigitalFormDockModel, Guid>(x => x.ID, true);
        var formID = row.Get<DigitalFormDockModel, Guid>(x => x.FormID, true);
        var type = row.Get<DigitalFormDockModel, Type>(x => x.FormType, true);

        // The instance is queried by ID with the editor's columns for its type; a missing instance
        // ends the handler.
        var form = Client.Create(type).Query(
            Filter.Create<IDigitalFormInstance>(type, x => x.ID).IsEqualTo(id),
            DynamicFormEditWindow.FormColumns(type)).Rows.FirstOrDefault()?.ToObject(type) as IDigitalFormInstance;
        if (form == null) return;

        // An empty form ID sends the stored form data to DeletedFormWindow; otherwise the editor
        // opens and the model is updated only when it returns true.
        if(formID == Guid.Empty) {
            DeletedFormWindow window = new DeletedFormWindow();
            window.FormData = form?.FormData ?? "";
            window.ShowDialog();
        } else {
            if (DynamicFormEditWindow.EditDigitalForm(form, out var model))
                model.Update();
        }
    }
}
