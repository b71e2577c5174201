/*
 * Shows job stages that end today or later in a grid, with one column for booked hours and one
 * column for each selected check type. Each check cell reports the status of the entity that a
 * JobStageCheck links to that stage. SetCheckTypes must run before columns are configured, because
 * ConfigureColumns builds the check columns and their context menus from CheckTypes and
 * CustomScripts. Reload fills the shared _checks and _entities caches, fetching the linked
 * entities in batches through one definition per entity type. The UI component and the column
 * lambdas read those caches, and the create, edit and N/A actions update them before refreshing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Selnoto.Classes;
using Selnoto.Classes.SecurityDescriptors;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;
using ObmeLor.WPF;


using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    /// <summary>
    /// Data grid of JobStage rows. All per-row check data lives in the dictionaries below rather
    /// than in the rows themselves.
    /// </summary>
    internal class ProductionManagementGrid : DynamicDataGrid<JobStage>
    {
        #region Individual Check Entity Definitions

        /// <summary>
        /// Adapts one entity type to the untyped ICheckEntityDefinition by holding four delegates.
        /// They build a batch query for a set of IDs, map an entity to status text, map it to a
        /// cell brush, and create a new entity for a stage. The constraints on T match what
        /// EditEntity&lt;T&gt; and the keyed queries need.
        /// </summary>
        private class CheckEntityDefinition<T> : ICheckEntityDefinition where T : Entity, IRemotable, IPersistent, new()
        {
            public delegate T CreateEntityHandler(JobStage stage, JobStageCheckType checkType);

            public delegate Brush GetBackgroundHandler(T entity);

            public delegate KeyedQueryDef<T> GetEntityQueryHandler(Guid[] ids);

            public delegate string GetStatusHandler(T entity);

            private GetEntityQueryHandler getQuery;
            private GetStatusHandler getStatus;
            private GetBackgroundHandler getBackground;
            private CreateEntityHandler createEntity;

            public CheckEntityDefinition(GetEntityQueryHandler getQuery, GetStatusHandler getStatus, GetBackgroundHandler getBackground, CreateEntityHandler createEntity)
            {
                this.getQuery = getQuery;
                this.getStatus = getStatus;
                this.getBackground = getBackground;
                this.createEntity = createEntity;
            }

            public Type Type => typeof(T);

            IKeyedQueryDef ICheckEntityDefinition.GetEntityQuery(Guid[] ids) => getQuery(ids);

            /// <summary>
            /// Returns an empty string when the entity is not a T, so one type's rules are never
            /// applied to another type.
            /// </summary>
            public string GetStatus(Entity entity)
            {
                if (entity is not T typedEntity)
                    return "";
                return getStatus(typedEntity);
            }

            /// <summary>
            /// A null brush leaves the cell with its default background.
            /// </summary>
            public Brush? GetBackground(Entity entity)
            {
                if (entity is not T typedEntity)
                    return null;
                return getBackground(typedEntity);
            }

            Entity ICheckEntityDefinition.CreateEntity(JobStage stage, JobStageCheckType checkType) => createEntity(stage, checkType);
        }

        /// <summary>
        /// Untyped view stored in _checkEntityDefinitions and keyed by Type. It lets the grid reach
        /// the status, colour, query and creation rules from a check type's EntityType string once
        /// that string has been resolved to a Type.
        /// </summary>
        private interface ICheckEntityDefinition
        {
            Type Type { get; }

            IKeyedQueryDef GetEntityQuery(Guid[] ids);
            string GetStatus(Entity entity);
            Brush? GetBackground(Entity entity);
            Entity CreateEntity(JobStage stage, JobStageCheckType checkType);
        }

        #endregion

        /// <summary>
        /// Cell renderer that colours the booked-hours column and the check columns from the grid's
        /// caches.
        /// </summary>
        private class UIComponent : DynamicGridGridUIComponent<JobStage>
        {
            private ProductionManagementGrid Grid;

            public UIComponent(ProductionManagementGrid grid)
            {
                Grid = grid;
                Parent = grid;
            }

            /// <summary>
            /// For the booked column, 6 booked hours against 4 total gives light green, and 3
            /// against 4 gives orange. For a check column, the rules are checked in order. No check
            /// for the stage gives light salmon. A check whose entity is not cached, including N/A
            /// checks with an empty EntityID, gives silver. Otherwise the definition's brush is
            /// used, and the result is null when the type cannot be resolved.
            /// </summary>
            protected override Brush? GetCellBackground(CoreRow row, DynamicColumnBase column)
            {
                if (column == Grid.AssignmentsColumn)
                {
                    var booked = row.Get<JobStage, TimeSpan>(x => x.BookedHours).TotalHours;
                    var total = row.Get<JobStage, double>(x => x.TotalHours);
                    return booked >= total
                        ? Colors.LightGreen.ToBrush(0.5)
                        : Colors.Orange.ToBrush(0.5);
                }

                // Only columns registered in ConfigureColumns map to a check type. Every other
                // column gets no colour.
                if (Grid._columnCheckTypes.TryGetValue(column, out var checkType))
                {
                    if (Grid._checks.TryGetValue((row.Get<JobStage, Guid>(x => x.ID), checkType.ID), out var check))
                    {
                        if (!Grid._entities.TryGetValue(check.EntityID, out var entity))
                            return Colors.Silver.ToBrush(0.5);
                        if (CoreUtils.TryGetEntity(checkType.EntityType, out var type) && Grid._checkEntityDefinitions.TryGetValue(type, out var entityDefinition))
                            return entityDefinition.GetBackground(entity);
                        return null;
                    }
                    return Colors.LightSalmon.ToBrush(0.5);
                }

                return null;
            }
        }

        /// <summary>
        /// Gives the bookings-section scripts a key of their own in CustomScripts, apart from the
        /// check type IDs parsed from the other sections. The value is generated again on each run.
        /// </summary>
        private static Guid AssignmentScriptSectionID = Guid.NewGuid();
        public static string AssignmentScriptSection => "ProductionManagement.Bookings";

        /// <summary>
        /// Set in ConfigureColumns and compared by reference in UIComponent to identify the booked
        /// column.
        /// </summary>
        DynamicActionColumn AssignmentsColumn;

        /// <summary>
        /// Check types by ID, replaced by SetCheckTypes. They decide which check columns exist and
        /// which checks Reload fetches.
        /// </summary>
        private Dictionary<Guid, JobStageCheckType> CheckTypes = new();

        /// <summary>
        /// Keyed by stage and check type, so each pair holds at most one check.
        /// </summary>
        private Dictionary<(Guid JobStageID, Guid CheckTypeID), JobStageCheck> _checks = new();
        /// <summary>
        /// Linked entities of every check type, keyed by their own ID.
        /// </summary>
        private Dictionary<Guid, Entity> _entities = new();

        /// <summary>
        /// Script modules with their thumbnails, grouped by check type ID, or by
        /// AssignmentScriptSectionID for the bookings section. Sections that do not parse as GUIDs
        /// are grouped under Guid.Empty.
        /// </summary>
        private Dictionary<Guid, List<Tuple<CustomModule, ImageSource?>>> CustomScripts = new();

        /// <summary>
        /// Maps each generated check column back to its check type so the UI component can colour
        /// it. It is rebuilt on every column configuration.
        /// </summary>
        private Dictionary<DynamicColumnBase, JobStageCheckType> _columnCheckTypes = new();

        private Dictionary<Type, ICheckEntityDefinition> _checkEntityDefinitions = new();

        /// <summary>
        /// Loaded on first use in ViewReservationManagement and reused after that.
        /// </summary>
        private ReservationManagementGlobalSettings _reservationManagementSettings;

        /// <summary>
        /// The hidden columns make sure Job.ID, BookedHours and TotalHours are loaded into every
        /// row even though they are not shown. The booked column, ViewBookings and the create
        /// actions read them.
        /// </summary>
        public ProductionManagementGrid() : base()
        {
            ColumnsTag = "ProductionManagement";
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.BookedHours);
            HiddenColumns.Add(x => x.TotalHours);
            AddCheckEntityDefinitions();
        }

        /// <summary>
        /// Allows only row filtering and column selection.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            options.Clear();
            options.FilterRows = true;
            options.SelectColumns = true;
        }

        /// <summary>
        /// ID keys the dictionaries, Code becomes the column header, and EntityType is resolved to
        /// the linked entity's Type.
        /// </summary>
        private Columns<JobStageCheckType> KanbanTypeColumns() =>
            Columns
                .None<JobStageCheckType>()
                .Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.Description)
                .Add(x => x.EntityType);

        /// <summary>
        /// An empty ids array selects every check type. The script query then fetches visible
        /// modules whose Section is either a check type ID as a string or the bookings section
        /// name.
        /// </summary>
        public void SetCheckTypes(Guid[] ids)
        {
            CheckTypes = Client.Query<JobStageCheckType>(
                    ids.Length == 0
                        ? Filter.All<JobStageCheckType>()
                        : Filter<JobStageCheckType>.Where(x => x.ID).InList(ids),
                    KanbanTypeColumns())
                .ToObjects<JobStageCheckType>()
                .ToDictionary(x => x.ID);
            var scripts = Client.Query<CustomModule>(
                    Filter<CustomModule>.Where(x => x.Section).InList(CheckTypes.Keys.Select(x => x.ToString()).Concat(new[] { AssignmentScriptSection })
                            .ToArray())
                        .And(x => x.Visible).IsEqualTo(true),
                    Columns.Local<CustomModule>())
                ;

            var loadedScripts = CustomModuleUtils.LoadCustomModuleThumbnails(scripts.ToList<CustomModule>());

            // Routes each module to its column by section: the bookings name maps to the private
            // key, and the other sections are parsed as check type IDs.
            CustomScripts = loadedScripts.GroupByDictionary(x =>
            {
                if (x.Item1.Section == AssignmentScriptSection)
                    return AssignmentScriptSectionID;
                return Guid.TryParse(x.Item1.Section, out var id) ? id : Guid.Empty;
            });
        }

        /// <summary>
        /// Only these four data columns are generated. The booked column and the check columns are
        /// added as action columns in ConfigureColumns.
        /// </summary>
        public override DynamicGridColumns GenerateColumns()
        {
            var result = new DynamicGridColumns<JobStage>();

            result.Add(x => x.Job.JobNumber, caption: "Job #");
            result.Add(x => x.Name, caption: "Stage");
            result.Add(x => x.StartDate, caption: "Start");
            result.Add(x => x.EndDate, caption: "End");

            return result;
        }

        protected override IDynamicGridUIComponent<JobStage> CreateUIComponent()
        {
            return new UIComponent(this);
        }

        /// <summary>
        /// Clears and rebuilds the action columns and the column-to-type map on every call, so
        /// columns for check types that are no longer selected do not linger.
        /// </summary>
        protected override void ConfigureColumns(DynamicGridColumns columns)
        {
            base.ConfigureColumns(columns);

            _columnCheckTypes.Clear();
            ActionColumns.Clear();

            AssignmentsColumn = new DynamicTextColumn(
                row =>
                {
                    if (row is null)
                        return null;

                    var booked = row.Get<JobStage, TimeSpan>(x => x.BookedHours).TotalHours;
                    var total = row.Get<JobStage, double>(x => x.TotalHours);
                    // Booked percentage with two decimals. For example, 3 booked hours of 4 total
                    // gives "75.00%". A total of 0 shows "100.00%" rather than dividing by zero.
                    return $"{(total == 0 ? 100 : booked / total * 100):f2}%";
                },
                null
            )
            {
                HeaderText = "Booked?",
                Width = 60,
                ContextMenu = rows =>
                {
                    var row = rows?.FirstOrDefault();

                    if (row is null)
                        return null;

                    var result = new ContextMenu();

                    // "View Bookings" is offered only when the user may view assignments.
                    if (Security.CanView<Assignment>())
                    {
                        result.AddItem(
                            "View Bookings",
                            Lucide.map_pin_check,
                            row,
                            ViewBookings
                        );
                    }

                    if (CustomScripts.TryGetValue(AssignmentScriptSectionID, out var assignmentScriptsList) && assignmentScriptsList.Count > 0)
                    {
                        result.AddSeparatorIfNeeded();

                        foreach (var (module, image) in assignmentScriptsList)
                        {
                            // Runs the module against a bookings data model filtered to just the
                            // clicked stage.
                            result.AddItem(module.Name, image, () =>
                            {
                                ScriptDocument.RunCustomModule(
                                    new JobStageBookingsDataModel(Filter<JobStage>.Where(x => x.ID).IsEqualTo(row.Get<JobStage, Guid>(x => x.ID))),
                                    new(),
                                    module.Script
                                );
                            });
                        }
                    }

                    // Returning null when nothing was added means no empty menu is shown.
                    return result.Items.Count <= 0 ? null : result;
                }
            };
            ActionColumns.Add(AssignmentsColumn);

            // Adds one text column per selected check type, in the order of the CheckTypes
            // dictionary.
            foreach (var checkType in CheckTypes.Values)
            {
                var column = new DynamicTextColumn(
                    row =>
                    {
                        if (row is null)
                            return null;

                        // Shows the linked entity's status when a check exists, and blank text
                        // when none has been recorded.
                        if (_checks.TryGetValue((row.Get<JobStageCheck, Guid>(x => x.ID), checkType.ID), out var check))
                            return GetEntityStatus(check);

                        return "";
                    },
                    null
                )
                {
                    HeaderText = checkType.Code,
                    Width = 100,
                    ContextMenu = rows =>
                    {
                        var row = rows?.FirstOrDefault();

                        if (row is null)
                            return null;

                        var result = new ContextMenu();

                        // With an existing check, the menu offers viewing the entity and, for
                        // requisitions, reservation management. Without one, it offers creating
                        // the entity or marking the check N/A.
                        if (_checks.TryGetValue((row.Get<JobStageCheck, Guid>(x => x.ID), checkType.ID), out var check))
                        {
                            if (CoreUtils.TryGetEntity(checkType.EntityType, out var type) && TryGetEntity(check, checkType, out var entity))
                            {
                                if (Security.CanView(type))
                                {
                                    result.AddItem(
                                        $"View {type.Name.Neatify()}",
                                        Lucide.pencil,
                                        entity,
                                        EditEntity
                                    );
                                }

                                if (entity is JobRequisition requisition && Security.IsAllowed<ViewDesktopReservationManagementScreen>())
                                {
                                    result.AddItem("View Reservation Management", Lucide.boxes, requisition,
                                        ViewReservationManagement);
                                }
                            }
                        }
                        else
                        {
                            // Creating is offered only when the EntityType resolves and the user
                            // may edit that type. "Set to N/A" is always added in this branch.
                            if (CoreUtils.TryGetEntity(checkType.EntityType, out var type) && Security.CanEdit(type))
                            {
                                result.AddItem(
                                    $"Create {type.Name.Neatify()}",
                                    Lucide.circle_plus,
                                    (checkType, row),
                                    CreateEntity
                                );
                            }

                            result.AddItem(
                                "Set to N/A",
                                null,
                                (checkType, row),
                                SetNotApplicable
                            );
                        }

                        // Check-type scripts appear only when a check exists, because the data
                        // model is filtered to that check's ID.
                        if (CustomScripts.TryGetValue(checkType.ID, out var checkTypeScriptsList) && checkTypeScriptsList.Count > 0 && check is not null && CoreUtils.TryGetEntity(checkType.EntityType, out var entityType))
                        {
                            result.AddSeparatorIfNeeded();

                            foreach (var (module, image) in checkTypeScriptsList)
                            {
                                result.AddItem(module.Name, image, () =>
                                {
                                    ScriptDocument.RunCustomModule(
                                        new JobStageCheckDataModel(entityType, Filter<JobStageCheck>.Where(x => x.ID).IsEqualTo(check.ID)),
                                        new(),
                                        module.Script
                                    );
                                });
                            }
                        }

                        return result.Items.Count <= 0 ? null : result;
                    }
                };
                ActionColumns.Add(column);
                // Registering the column here is what lets the UI component colour it.
                _columnCheckTypes.Add(column, checkType);
            }
        }
        
        /// <summary>
        /// Opens an assignment grid limited to this stage. New assignments get the stage and its
        /// job copied in. The main grid refreshes only if the bookings grid reported a change.
        /// </summary>
        private void ViewBookings(CoreRow row)
        {
            var stage = row.ToObject<JobStage>();
            var isChanged = false;
            var bookings = new AssignmentGrid();
            bookings.OnDefineFilter += type =>
            {
                if (type != typeof(Assignment))
                    return null;
                return Filter<Assignment>.Where(x => x.JobStage.ID).IsEqualTo(stage.ID);
            };
            bookings.OnCreateItem += (_, obj) =>
            {
                if (obj is Assignment assignment)
                {
                    assignment.Job.CopyFrom(stage.Job);
                    assignment.JobStage.CopyFrom(stage);
                }
            };
            bookings.OnChanged += (_, _) => isChanged = true;
            bookings.Refresh(true);
            
            var window = new DynamicContentDialog(bookings) { Title = "View Bookings" };
            window.ShowDialog();
            
            if (isChanged)
                Refresh(false);
        }

        /// <summary>
        /// Shows the requisition's items in a reservation management grid using the stored alert
        /// and warning settings. The grid always refreshes after the dialog closes.
        /// </summary>
        private void ViewReservationManagement(JobRequisition requisition)
        {
            var requisitionGrid = new ReservationManagementItemGrid
            {
                ShowColors = true,
            };
            
            _reservationManagementSettings = _reservationManagementSettings ??
                                             new GlobalConfiguration<ReservationManagementGlobalSettings>("")
                                                 .Load(true);

            requisitionGrid.DueDateAlert = _reservationManagementSettings.DueDateAlert;
            requisitionGrid.DueDateWarning = _reservationManagementSettings.DueDateWarning;
            requisitionGrid.CompanyDefaultStyle = _reservationManagementSettings.ProductStyle;
            
            requisitionGrid.Filter = Filter<JobRequisitionItem>.Where(x => x.Requisition.ID).IsEqualTo(requisition.ID);
            requisitionGrid.Refresh(true);

            new DynamicContentDialog(requisitionGrid) { Width = 1200 }.ShowDialog();
            Refresh(false);
        }

        /// <summary>
        /// Saves a check with an empty EntityID, which links it to no entity. GetEntityStatus then
        /// shows "N/A" and the cell turns silver. Nothing happens when the type cannot be resolved
        /// or has no definition.
        /// </summary>
        private void SetNotApplicable((JobStageCheckType checkType, CoreRow checksRow) tuple)
        {
            if (!CoreUtils.TryGetEntity(tuple.checkType.EntityType, out var type))
                return;
            if (!_checkEntityDefinitions.TryGetValue(type, out var entityDefinition))
                return;

            var stage = tuple.checksRow.ToObject<JobStage>();

            var check = new JobStageCheck();
            check.JobStage.CopyFrom(stage);
            check.CheckType.CopyFrom(tuple.checkType);
            check.EntityID = Guid.Empty;

            Client.Save(check, $"JobStageCheck for {tuple.checkType.EntityType} set as not applicable.");
            // Keeps the cache in step with the check just saved.
            _checks.Add((check.JobStage.ID, check.CheckType.ID), check);

            Refresh(false);
        }

        /// <summary>
        /// The generic EditEntity&lt;T&gt;, found by reflection so the non-generic overload can
        /// call it with the entity's runtime type.
        /// </summary>
        private static readonly System.Reflection.MethodInfo _editEntityMethod =
            typeof(ProductionManagementGrid)
                .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(x => x.Name == nameof(EditEntity) && x.IsGenericMethod)
                .First();

        /// <summary>
        /// Queries the entity again with the editor columns plus every column the cached copy had
        /// loaded, so the editor sees complete data. Nothing happens if the entity no longer
        /// exists. A confirmed edit replaces the cached entity and refreshes the grid.
        /// </summary>
        private void EditEntity<T>(T entity) where T : Entity, IRemotable, IPersistent, new()
        {
            var grid = DynamicGridUtils.CreateDynamicGrid<T>(typeof(DynamicDataGrid<>)) as DynamicDataGrid<T>;

            var query = Client.Query<T>(Filter<T>.Where(x => x.ID).IsEqualTo(entity.ID), grid!.LoadEditorColumns().AddRange(entity.LoadedColumns.Select(x => new Column<T>(x))));

            var newEntity = query.ToObjects<T>().FirstOrDefault();

            if (newEntity is null)
                return;

            if (grid.EditItems(new[] { newEntity }))
            {
                _entities[entity.ID] = newEntity;
                Refresh(false);
            }
        }

        /// <summary>
        /// Fails when the check type's EntityType does not resolve or the entity was not loaded
        /// into _entities.
        /// </summary>
        private bool TryGetEntity(JobStageCheck check, JobStageCheckType checkType, [NotNullWhen(true)] out Entity? entity)
        {
            if (CoreUtils.TryGetEntity(checkType.EntityType, out var entityType))
                return _entities.TryGetValue(check.EntityID, out entity);

            entity = default;
            return false;
        }

        /// <summary>
        /// Non-generic entry point used by the context menu. It dispatches to EditEntity&lt;T&gt;
        /// for the entity's concrete type.
        /// </summary>
        private void EditEntity(Entity entity)
        {
            _editEntityMethod.MakeGenericMethod(entity.GetType()).Invoke(this, new object[] { entity });
        }

        /// <summary>
        /// Builds a new entity through the type's definition and opens it in an editor. Only when
        /// the editor confirms is a check saved linking the stage, the check type and the new
        /// entity, and both are then cached.
        /// </summary>
        private void CreateEntity((JobStageCheckType checkType, CoreRow checksRow) tuple)
        {
            if (!CoreUtils.TryGetEntity(tuple.checkType.EntityType, out var type))
                return;
            if (!_checkEntityDefinitions.TryGetValue(type, out var entityDefinition))
                return;
            
            var stage = tuple.checksRow.ToObject<JobStage>();

            var entity = entityDefinition.CreateEntity(stage, tuple.checkType);

            var grid = DynamicGridUtils.CreateDynamicGrid(typeof(DynamicDataGrid<>), type);
            if (grid.EditItems(new[] { entity }))
            {
                var check = new JobStageCheck();
                check.JobStage.CopyFrom(stage);
                check.CheckType.CopyFrom(tuple.checkType);
                check.EntityID = entity.ID;
                
                Client.Save(check, $"JobStageCheck for {tuple.checkType.EntityType} created by user");
                _checks.Add((check.JobStage.ID, check.CheckType.ID), check);
                _entities.Add(entity.ID, entity);

                Refresh(false);
            }
        }

        /// <summary>
        /// Registers definitions for requisitions, purchase orders, deliveries and kanbans. A check
        /// type whose EntityType is none of these gets no status, colour, query or create action.
        /// </summary>
        private void AddCheckEntityDefinitions()
        {
            // A requisition shows ALLOCATED in green once Completed, and IN PROGRESS in orange
            // otherwise. A new requisition takes the stage's job.
            AddCheckEntityDefinition(new CheckEntityDefinition<JobRequisition>(
                ids => new KeyedQueryDef<JobRequisition>(Filter<JobRequisition>.Where(x => x.ID).InList(ids),
                    Columns.None<JobRequisition>().Add(x => x.ID).Add(x => x.Completed)),
                requisition => requisition.Completed ? "ALLOCATED" : "IN PROGRESS",
                requisition => requisition.Completed
                    ? Colors.LightGreen.ToBrush(0.5)
                    : Colors.Orange.ToBrush(0.5),
                (stage, checkType) =>
                {
                    var requisition = new JobRequisition();
                    requisition.Job.CopyFrom(stage.Job);
                    return requisition;
                }
            ));

            // The tests run in order. Unreceived 0 gives RECEIVED even for a cancelled order.
            // Unreceived 2 with both issued and cancelled dates gives ISSUED. Only RECEIVED is
            // green and ISSUED light yellow; every other state is orange. A new purchase order
            // starts empty.
            AddCheckEntityDefinition(new CheckEntityDefinition<PurchaseOrder>(
                ids => new KeyedQueryDef<PurchaseOrder>(Filter<PurchaseOrder>.Where(x => x.ID).InList(ids),
                    Columns.None<PurchaseOrder>().Add(x => x.ID).Add(x => x.Unreceived).Add(x => x.IssuedDate).Add(x => x.CancelledDate).Add(x => x.CheckedDate)),
                po => po.Unreceived == 0 ? "RECEIVED" : po.IssuedDate != DateTime.MinValue ? "ISSUED" : po.CancelledDate != DateTime.MinValue ? "CANCELLED" : po.CheckedDate != DateTime.MinValue ? "CHECKED" : "NOT CHECKED",
                po => po.Unreceived == 0 ? Colors.LightGreen.ToBrush(0.5) : (po.IssuedDate != DateTime.MinValue ? Colors.LightYellow : po.CancelledDate != DateTime.MinValue ? Colors.Orange : po.CheckedDate != DateTime.MinValue ? Colors.Orange : Colors.Orange).ToBrush(0.5),
                (stage, checkType) =>
                {
                    return new PurchaseOrder();
                }
            ));

            // Precedence is completed, then delivered, then booked (an assignment is set), then
            // not booked. Completed deliveries are dark grey, delivered ones green, and the rest
            // orange. A new delivery takes the stage's job.
            AddCheckEntityDefinition(new CheckEntityDefinition<Delivery>(
                ids => new KeyedQueryDef<Delivery>(Filter<Delivery>.Where(x => x.ID).InList(ids),
                    Columns.None<Delivery>().Add(x => x.ID).Add(x => x.Delivered).Add(x => x.Completed).Add(x => x.Assignment.ID)),
                x => x.Completed != DateTime.MinValue ? "COMPLETED" : x.Delivered != DateTime.MinValue ? "DELIVERED" : x.Assignment.ID != Guid.Empty ? "BOOKED" : "NOT BOOKED",
                x => (x.Completed != DateTime.MinValue ? Colors.DarkGray : x.Delivered != DateTime.MinValue ? Colors.LightGreen : x.Assignment.ID != Guid.Empty ? Colors.Orange : Colors.Orange)
                    .ToBrush(0.5),
                (stage, checkType) =>
                {
                    var delivery = new Delivery();
                    delivery.Job.CopyFrom(stage.Job);
                    return delivery;
                }
            ));

            // The status text is the enum name neatified and upper-cased. A status outside the
            // four listed values throws InvalidEnumException. A new kanban takes the stage's job
            // and has both employee and manager set to the current employee.
            AddCheckEntityDefinition(new CheckEntityDefinition<Kanban>(
                ids => new KeyedQueryDef<Kanban>(Filter<Kanban>.Where(x => x.ID).InList(ids),
                    Columns.None<Kanban>().Add(x => x.ID).Add(x => x.Status)),
                k => k.Status.ToString().Neatify().ToUpper(),
                k =>
                (k.Status switch
                {
                    KanbanStatus.Complete => Colors.LightGreen,
                    KanbanStatus.Active => Colors.LightYellow,
                    KanbanStatus.Planned => Colors.Orange,
                    KanbanStatus.Cancelled => Colors.Orange,
                    _ => throw (new InvalidEnumException<KanbanStatus>(k.Status)),
                }).ToBrush(0.5),
                (stage, checkType) =>
                {
                    var kanban = new Kanban
                    {
                        Employee = { ID = App.EmployeeID },
                        Manager = { ID = App.EmployeeID },
                    };
                    kanban.Job.CopyFrom(stage.Job);
                    return kanban;
                }
            ));
        }

        /// <summary>
        /// Dictionary.Add throws if a second definition is registered for the same type.
        /// </summary>
        private void AddCheckEntityDefinition(ICheckEntityDefinition entityDefinition)
        {
            _checkEntityDefinitions.Add(entityDefinition.Type, entityDefinition);
        }

        /// <summary>
        /// Returns null when the type has no definition. Reload skips those types.
        /// </summary>
        private IKeyedQueryDef? GetEntityQuery(Type entityType, Guid[] ids)
        {
            if (!_checkEntityDefinitions.TryGetValue(entityType, out var entityDefinition))
                return null;
            return entityDefinition.GetEntityQuery(ids);
        }
        
        /// <summary>
        /// Returns "N/A" when the check's entity is not cached, which includes N/A checks. Returns
        /// null when the check type is not among CheckTypes, does not resolve, or has no
        /// definition.
        /// </summary>
        private string? GetEntityStatus(JobStageCheck check)
        {
            if (!_entities.TryGetValue(check.EntityID, out var entity))
                return "N/A";
            if (!CheckTypes.TryGetValue(check.CheckType.ID, out var checkType))
                return default;
            if (!CoreUtils.TryGetEntity(checkType.EntityType, out var type))
                return default;
            if (!_checkEntityDefinitions.TryGetValue(type, out var entityDefinition))
                return default;
            
            return entityDefinition.GetStatus(entity);
        }

        protected override void Reload(Filters<JobStage> criteria, Columns<JobStage> columns, ref SortOrder<JobStage> sort, CancellationToken token,
            Action<CoreTable?, Exception?> action)
        {
            // Adds to the caller's criteria so that only stages ending today or later load.
            criteria.Add(Filter<JobStage>.Where(x => x.EndDate).IsGreaterThanOrEqualTo(DateTime.Today));

            base.Reload(criteria, columns, ref sort, token, (table, exception) =>
            {
                // When the base load fails, the failure is passed on and the caches keep their
                // previous contents.
                if (table is null)
                {
                    action(null, exception);
                    return;
                }
                try
                {
                    // IDs of the loaded stages, which limit the check query.
                    var jobStageIDs = table.Rows.ToArray(x => x.Get<JobStage, Guid>(x => x.ID));

                    // Cleared here so the caches match only the rows just loaded.
                    _checks.Clear();
                    _entities.Clear();

                    var checksQuery = Client.Query<JobStageCheck>(
                        Filter<JobStageCheck>.Where(x => x.JobStage.ID).InList(jobStageIDs)
                            .And(x => x.CheckType.ID)
                            .InList(CheckTypes.Keys.ToArray()),
                        Columns.Required<JobStageCheck>().Add(x => x.JobStage.ID).Add(x => x.CheckType.ID).Add(x => x.EntityID));

                    var entityTypes = new Dictionary<string, List<Guid>>();
                    
                    foreach (var check in checksQuery.ToObjects<JobStageCheck>())
                    {
                        _checks[(check.JobStage.ID, check.CheckType.ID)] = check;

                        // Groups entity IDs by the check type's EntityType string. N/A checks put
                        // Guid.Empty into these lists, and no entity will match it.
                        entityTypes.GetValueOrAdd(CheckTypes[check.CheckType.ID].EntityType).Add(check.EntityID);
                    }

                    var queries = new List<IKeyedQueryDef>();
                    
                    foreach (var (entityType, ids) in entityTypes)
                    {
                        // Blank entity types are skipped. Unresolvable ones are logged and
                        // skipped, so their checks show blank text and no colour.
                        if (entityType.IsNullOrWhiteSpace())
                            continue;
                        if (!CoreUtils.TryGetEntity(entityType, out var type))
                        {
                            Logger.Send(LogType.Error, "", $"Invalid EntityType {entityType}");
                            continue;
                        }

                        var entityQuery = GetEntityQuery(type, ids.ToArray());
                        if (entityQuery is not null)
                            queries.Add(entityQuery);
                    }

                    // Fetches all entity types in one QueryMultiple call. Each result is keyed by
                    // type name and matched back to its query by Type.Name to turn its rows into
                    // entities.
                    foreach (var (entityType, entityTable) in Client.QueryMultiple(queries).Results)
                    {
                        if (entityType.IsNullOrWhiteSpace())
                            continue;

                        var query = queries.First(x => x.Type.Name == entityType);
                        
                        foreach (var entity in entityTable
                                                        .ToObjects(query.Type)
                                                        .OfType<Entity>())
                            _entities.Add(entity.ID, entity);
                    }
                    
                    // The table is handed on only after both caches are filled, so cells are drawn
                    // from complete data. Any failure on the way is reported with a null table.
                    action(table, null);
                }
                catch (Exception e2)
                {
                    action(null, e2);
                }
            });
        }
    }
}
