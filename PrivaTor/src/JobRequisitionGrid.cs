/*
 * Shows the requisitions of one job as the detail of a master-detail view. It also lets a user
 * toggle approval on a requisition, raise a kanban task from it, or import a new requisition from
 * V6 or Logikal. An import opens a mapping window whose CreateRequiPart callback adds each mapped
 * product to the shared materials list. The list is cleared when an import starts, and CreateRequi
 * then saves one new requisition plus those items. The V6 and Logikal settings are loaded lazily
 * from global configuration the first time DoAdd or a V6 import needs them, and are kept for later
 * calls.
 */
using Selnoto.Classes;
using Selnoto.Classes.SecurityDescriptors;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Integration.Quaravel;
using ObmeLor.Integration.Logikal;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Syncfusion.Windows.Shared;
using Syncfusion.XlsIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
namespace PrivaTor
{
    class JobRequisitionGrid : DynamicDataGrid<JobRequisition>, IMasterDetailControl<Job, JobRequisition>
    {
        public Job Master { get; set; }

        /// <summary>
        /// With a master whose ID is set, only rows whose Job.ID equals it are loaded. With no
        /// master or an empty ID, the None filter is used, so the grid loads no rows at all.
        /// </summary>
        public Filter<JobRequisition> MasterDetailFilter => (Master?.ID ?? Guid.Empty) != Guid.Empty ? Filter<JobRequisition>.Where(x => x.Job.ID).IsEqualTo(Master?.ID ?? Guid.Empty) : new Filter<JobRequisition>().None();

        private readonly Button _approve;
        private readonly Button _createtask;

        /// <summary>
        /// Items collected by CreateRequiPart during one import. They are saved and linked to the
        /// new requisition in CreateRequi.
        /// </summary>
        private List<JobRequisitionItem> materials = new List<JobRequisitionItem>();

        /// <summary>
        /// Null until first needed, then loaded once from global configuration and reused.
        /// </summary>
        private LogikalSettings _logikalSettings;
        private V6Settings _v6Settings;

        public JobRequisitionGrid() : base()
        {
            // The ID, job ID and approval date stay hidden. Approval state is shown through the
            // Approve/Unapprove button caption instead.
            HiddenColumns.Add(x => x.ID);
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.Approved);
            // Both buttons start in their default state. SelectItems sets their visibility and
            // caption once a selection is made.
            _approve = AddEditButton("Approve", null, ApproveClick);
            _createtask = AddEditButton("Create Task", null, CreateTask);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.SelectColumns = true;
            options.FilterRows = true;
        }

        /// <summary>
        /// Toggles approval of the first selected row only, even if more rows are passed.
        /// </summary>
        private bool ApproveClick(Button button, CoreRow[] rows)
        {
            if (rows == null || !rows.Any())
            {
                MessageBox.Show("Please select a row first!");
                return false;
            }

            var item = rows[0].ToObject<JobRequisition>();
            // An empty date means not approved, so the toggle sets the current time. An approved
            // row is set back to DateTime.MinValue, which the code treats as empty.
            item.Approved = item.Approved.IsEmpty() ? DateTime.Now : DateTime.MinValue;

            // The cell is updated in place with null for an empty date, so the grid shows a blank
            // cell instead of the minimum date.
            UpdateRow<DateTime?>(rows[0], nameof(JobRequisition.Approved), item.Approved.IsEmpty() ? null : item.Approved, true);

            // The audit note recorded with the save follows the new state.
            new Client<JobRequisition>().Save(item, item.Approved.IsEmpty() ? "Cleared Approval" : "Marked as Approved");

            UpdateButton(_approve, null, !item.Approved.IsEmpty() ? "Unapprove" : "Approve", null);
            // A task can only be created from an approved requisition, so the task button tracks
            // the new state.
            _createtask.IsEnabled = !item.Approved.IsEmpty();
            

            // Returns false after the row and buttons have already been updated directly above.
            return false;
        }

        protected override void SelectItems(CoreRow[] rows)
        {
            base.SelectItems(rows);
            // Both buttons are offered only for exactly one selected row. Zero rows, several rows,
            // or a null array hide them.
            if (rows != null && rows.Length == 1)
            {
                // The approve button is hidden from users without the CanApproveJobRequisitions
                // permission.
                _approve.Visibility = Security.IsAllowed<CanApproveJobRequisitions>() ? Visibility.Visible : Visibility.Collapsed;
                UpdateButton(_approve, null, !rows[0].Get<JobRequisition, DateTime>(c => c.Approved).IsEmpty() ? "Unapprove" : "Approve", null);
                

                _createtask.Visibility = Visibility.Visible;
                // Create Task is visible for any single row but enabled only when the row has an
                // approval date.
                _createtask.IsEnabled = !rows[0].Get<JobRequisition, DateTime>(c => c.Approved).IsEmpty();
            }
            else
            {
                _approve.Visibility = Visibility.Collapsed;
                _createtask.Visibility = Visibility.Collapsed;
            }

        }

        /// <summary>
        /// Builds a new kanban, managed by the current employee and linked to the master job, for
        /// the first selected row. It then opens it in a kanban editor.
        /// </summary>
        private bool CreateTask(Button btn, CoreRow[] rows)
        {
            if (rows.Length == 0)
            {
                MessageBox.Show("Please select at least one row to add to Task!");
                return false;
            }
            Progress.Show("Working");
            var item = rows.First().ToObject<JobRequisition>();

            var kan = new Kanban();
            kan.Manager.ID = App.EmployeeID;
            // Fetches only the JobNumber column of the master job. The result is null when no job
            // matches, and the title and description then show an empty number.
            var requiNum = Client.Query<Job>(new Filter<Job>(x => x.ID).IsEqualTo(Master?.ID ?? Guid.Empty), Columns.None<Job>().Add(x => x.JobNumber)).Rows.FirstOrDefault()?.Get<Job, string>(x => x.JobNumber);
            kan.Job.ID = Master?.ID ?? Guid.Empty;
            kan.Job.Synchronise(Master ?? new Job());
            kan.Title = $"New Job Requisition Raised for Ordering (Job {requiNum} ({item.Number}))";
            kan.Status = KanbanStatus.New;
            kan.Description = $"Requisition number: {requiNum} ({item.Number}):{Environment.NewLine}";
            var requiItems = Client.Query<JobRequisitionItem>(new Filter<JobRequisitionItem>(x => x.Requisition.ID).IsEqualTo(item.ID), Columns.None<JobRequisitionItem>().Add(x => x.ID));
            // The count is added only when there are items. For example, 3 item rows append "
            // Requisition contains 3 items."
            if (requiItems.Rows.Count() != 0) kan.Description += $" Requisition contains {requiItems.Rows.Count()} items.";

            // The progress window is closed before the editor opens, so it does not sit over the
            // editing form.
            Progress.Close();
            var form = new KanbanGrid();
            // After the kanban is saved, the requisition's documents are linked to it.
            form.OnAfterSave += (form, items) => KanbanAfterSave(form, items.Cast<Kanban>().ToArray());
            // Returns the editor's result.
            return form.EditItems(new[] { kan }, null, false);
        }

        /// <summary>
        /// Links every document attached to the currently selected requisition to the first saved
        /// kanban. With two requisition documents, two KanbanDocument records are built and saved
        /// in one call.
        /// </summary>
        private void KanbanAfterSave(IDynamicEditorForm form, Kanban[] items)
        {
            Progress.Show("Saving documents");
            // The requisition is read again from the grid's selection, not passed in from
            // CreateTask.
            var item = SelectedRows.FirstOrDefault().ToObject<JobRequisition>();
            var docs = Client.Query<JobRequisitionDocument>(new Filter<JobRequisitionDocument>(x => x.Entity.ID).IsEqualTo(item.ID), Columns.None<JobRequisitionDocument>().Add(x => x.Document.ID));
            // Nothing is saved when the requisition has no documents.
            if (docs.Rows.Any())
            {
                var save = new List<KanbanDocument>();
                foreach (var i in docs.Rows)
                {
                    var link = new KanbanDocument();
                    link.Document.ID = i.Get<JobRequisitionDocument, Guid>(x => x.Document.ID);
                    link.Entity.ID = items[0].ID;
                    save.Add(link);
                }
                Client.Save(save, "Created From Job Requi Screen");
            }
            Progress.Close();
        }

        protected override void Reload(Filters<JobRequisition> criteria, Columns<JobRequisition> columns, ref SortOrder<JobRequisition> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The master filter is always applied, so the grid never loads requisitions from other
            // jobs.
            criteria.Add(MasterDetailFilter);
            // Users who cannot approve see only requisitions whose approval date is not
            // DateTime.MinValue, which means approved ones.
            if (!Security.IsAllowed<CanApproveJobRequisitions>())
                criteria.Add(new Filter<JobRequisition>(x => x.Approved).IsNotEqualTo(DateTime.MinValue));

            base.Reload(criteria, columns, ref sort, token, action);
        }

        /// <summary>
        /// New rows are only allowed while a master job with a non-empty ID is selected, because
        /// each new row is tied to it.
        /// </summary>
        protected override bool CanCreateItems() => (Master?.ID ?? Guid.Empty) != Guid.Empty;

        public override JobRequisition CreateItem()
        {
            var result = base.CreateItem();
            // Links the new requisition to the master job by ID and copies the job's other linked
            // fields from it.
            result.Job.ID = Master?.ID ?? Guid.Empty;
            result.Job.Synchronise(Master ?? new Job());

            return result;
        }

        /// <summary>
        /// Without any available import source, Add behaves as normal. Otherwise a context menu
        /// offers a plain new requisition beside the import options.
        /// </summary>
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            ContextMenu menu = null;

            if (_v6Settings == null)
                _v6Settings = new GlobalConfiguration<V6Settings>().Load();

            // Whether V6 import is offered depends on the ImportRequis setting and the master job.
            if (_v6Settings.CanImport<ImportV6Requisitions>(_v6Settings.ImportRequis, Master))
            {
                menu ??= new ContextMenu();
                // The two entries differ only in the client type used to reach V6.
                menu.AddItem("Import from V6", PrivaTor.Resources.v6.AsBitmapImage(), () => ImportFromV6<V6Client>(), true);
                menu.AddItem("Import from V6 CRE8 Application", PrivaTor.Resources.v6.AsBitmapImage(), () => ImportFromV6<V6ComClient>(), true);
            }

            if (_logikalSettings == null)
                _logikalSettings = new GlobalConfiguration<LogikalSettings>().Load();


            if (_logikalSettings.CanImport<ImportLogikalRequisitions>(_logikalSettings.ImportRequis, Master))
            {
                menu ??= new ContextMenu();
                var importMenu = new MenuItem()
                {
                    Header = "Import from Logikal/ReynaPro",
                    Icon = new Image()
                    {
                        Source = PrivaTor.Resources.logikal.AsBitmapImage(),
                    }
                };
                importMenu.Click += ImportFromLogikal;

                menu.Items.Add(importMenu);
            }

            // Both inserts go at position 0, so the separator is added first and then pushed down.
            // The final order is New Requisition, the separator, then the import entries.
            if (menu is not null)
            {
                menu.Items.Insert(0, new Separator());

                var newMenu = new MenuItem()
                {
                    Header = "New Requisition"
                };
                // Calls the base Add, skipping this override's menu logic.
                newMenu.Click += (o, e) => base.DoAdd(openEditorOnDirectEdit);
                menu.Items.Insert(0, newMenu);

                menu.IsOpen = true;
            }
            else
            {
                base.DoAdd(openEditorOnDirectEdit);
            }
        }

        /// <summary>
        /// Runs the Logikal initialize, connect and login steps in order, each starting only after
        /// the previous one succeeds. Any failure shows a message and ends the chain; only a
        /// successful login starts the import.
        /// </summary>
        private void ImportFromLogikal(object sender, RoutedEventArgs e)
        {
            if (Master is null)
                return;

            LogikalClient
                .Instance
                .Initialize()
                .Error(error =>
                {
                    MessageWindow.ShowMessage($"Unable to locate Logikal App!\n\n{error.Message}", "Error");
                })
                .Success<LogikalInitializeResponse>(initialize =>
                {
                    LogikalClient
                    .Instance
                    .Connect(initialize.Path)
                    .Error(error =>
                    {
                        MessageWindow.ShowMessage($"Unable to connect to Logikal!\n\n{initialize.Path}\n\n{error.Message}", "Error");
                    })
                    .Success<LogikalConnectResponse>(connect =>
                    {
                        LogikalClient
                        .Instance
                        .Login()
                        .Error(error =>
                        {
                            MessageWindow.ShowMessage($"Unable to login to Logikal!\n\n{error.Message}", "Error");
                        })
                        .Success<LogikalLoginResponse>(login =>
                        {
                            ImportRequiFromLogikal();
                        });
                    });
                });
        }

        private void ImportRequiFromLogikal()
        {
            // Clears leftovers from an earlier import before the mapping window adds new items.
            materials.Clear();

            // The callback runs when the user confirms a selection. Only the first returned BOM is
            // used, and a missing BOM makes the callback return false.
            var elevations = new LogikalElevationSelection(Master!, LogikalElevationSelectionType.BOM, (project, boms) => {
                var bom = boms.FirstOrDefault();

                if (bom is not null)
                {
                    // When enabled, the raw BOM is written as Excel and SQLite files into the
                    // user's Documents folder, replacing files of the same name.
                    if (_logikalSettings.SaveFiles)
                    {
                        File.WriteAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Requisition.xlsx"), bom.ExcelData);
                        File.WriteAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Requisition.sqlite"), bom.SQLiteData);
                    }
                    // The mapping window calls PopulateDiscount, CreateDiscount and
                    // CreateRequiPart as it maps BOM entries. CreateRequiPart is what fills
                    // materials.
                    var window = new Integrations.Common.QUARAVELMappingWindow(IntegrationSourceType.Logikal, bom.Styles, bom.Groups, bom.Suppliers, bom.Discounts, bom.Profiles, bom.Gaskets, bom.Components, bom.Glass, new Integrations.Logikal.LogikalLabour[0], PopulateDiscount, CreateDiscount, CreateRequiPart);
                    return window.ShowDialog() ?? false;
                }
                return false;
            });
            // A requisition is created only if the dialog is confirmed and at least one material
            // was collected.
            if ((elevations.ShowDialog() ?? false) && materials.Any())
            {
                CreateRequi();
            }
        }

        /// <summary>
        /// TClient selects the V6 connection type. A new client is created for each import and
        /// disposed at the end.
        /// </summary>
        private void ImportFromV6<TClient>() where TClient : IV6Client, IDisposable, new()
        {
            if (Master is null)
                return;

            if (_v6Settings == null)
                _v6Settings = new GlobalConfiguration<V6Settings>().Load();

            using (var client = new TClient())
            {
                // If the connection check fails, the import simply returns without a message of
                // its own.
                if (!client.CheckConnection())
                {
                    return;
                }
                // The V6 project is looked up from the master job's number and source reference.
                var project = client.GetProject(Master.JobNumber, Master.SourceRef);
                if (project is null)
                {
                    MessageWindow.ShowMessage("This is not a V6 project!", "Not a V6 project");
                    return;
                }

                materials.Clear();

                JobScope scope = new JobScope();

                var window = new Integrations.V6.V6ElevationSelection(client, project, true, (proj, variation, elevations) =>
                {
                    var scopes = Client.Query<JobScope>(new Filter<JobScope>(x => x.Job.ID).IsEqualTo(Master.ID), Columns.Required<JobScope>().Add(x => x.SourceRef)).ToArray<JobScope>();

                    // Matches an existing job scope whose SourceRef equals the variation's
                    // reference. A missing SourceRef counts as "", and with no variation the
                    // reference compared is "".
                    scope = scopes.FirstOrDefault(x => string.Equals(x.SourceRef ?? "", variation != null ? variation.GetReference() : ""));

                    // When no scope matches, the user is asked to create one. Cancelling leaves
                    // scope null, and the callback then returns false.
                    if (scope == null && MessageWindow.ShowOKCancel("Create Variation?", "Confirm"))
                    {
                        scope = new JobScope();
                        scope.Job.ID = Master.ID;
                        scope.Description = variation?.Description ?? "";

                        if (_v6Settings == null)
                            _v6Settings = new GlobalConfiguration<V6Settings>().Load();

                        // The scope takes the V6 quote reference as its number only when that
                        // setting is on and a variation exists.
                        if (_v6Settings.UseV6QuoteNumber && variation != null)
                            scope.Number = variation.GetReference();

                        // The scope's ex-tax value comes from the variation's sell price, or 0
                        // without a variation.
                        scope.ExTax = variation?.SellPrice ?? 0;
                        Client.Save(scope, "Created from Requisition Import");
                    }
                    if (scope == null)
                        return false;

                    // The BOM is requested for the IDs of the selected elevations only.
                    var ids = elevations.Select(x => x.ID).ToArray();
                    var bom = client.GetBOM(proj, ids);

                    var window = new Integrations.Common.QUARAVELMappingWindow(IntegrationSourceType.V6, bom.Styles, bom.Groups, bom.Suppliers, bom.Discounts, bom.Profiles, bom.Gaskets, bom.Components, bom.Glass, new Integrations.V6.V6Labour[0], PopulateDiscount, CreateDiscount, CreateRequiPart);
                    return window.ShowDialog() ?? false;
                });
                // Unlike the Logikal path, CreateRequi runs whenever the dialog is confirmed, even
                // with no materials collected.
                if ((window.ShowDialog() ?? false))
                {
                    CreateRequi();
                }
            }
        }

        /// <summary>
        /// Both discount callbacks use Master!. They are reached only through imports, which return
        /// early when Master is null.
        /// </summary>
        private void PopulateDiscount(SupplierDiscountGroup group, SupplierDiscountGroupIntegrationSource mapping)
        {
            JobDiscountHelper.PopulateDiscount(Master!.ID, group, mapping);
        }

        private void CreateDiscount(SupplierDiscountGroupLink group, double value)
        {
            JobDiscountHelper.CreateDiscount(Master!.ID, group, value);
        }

        private void CreateRequi()
        {
            // The requisition is saved before its items, so CopyFrom gives each item a link to the
            // saved record.
            Progress.ShowModal("Creating Requisition", (progress) =>
            {
                var requi = new JobRequisition();
                requi.Job.CopyFrom(Master);
                // The description records the local time of the import.
                requi.Description = $"Requisition Imported {DateTime.Now}";
                requi.DueDate = DateTime.Today;

                Client.Save(requi, "Imported From Logikal");

                progress.Report($"Saving Materials ({materials.Count})");

                // Items are sorted by product code before saving.
                materials.SortBy(x => x.Product.Code);
                foreach (var material in materials)
                {
                    material.Requisition.CopyFrom(requi);
                    material.Job.CopyFrom(Master);
                }
                
                // The item save is skipped when nothing was collected. The requisition itself has
                // already been saved.
                if (materials.Any())
                {
                    Client.Save(materials, "Imported From Logikal");
                }

            });
            // Refreshes the grid after the modal progress ends, so the new requisition shows under
            // the master job.
            Refresh(false, true);
        }

        /// <summary>
        /// Called by the mapping window once per mapped product. It turns the product, optional
        /// style, dimensions, quantity and cost into one requisition item and adds it to materials.
        /// </summary>
        private void CreateRequiPart(ProductLink product, ProductStyleLink? style, IBaseDimensions dimensions, double quantity, double cost)
        {
            var requiPart = new JobRequisitionItem();
            requiPart.Product.CopyFrom(product);
            // The product's unit of measure is copied before the dimensions, and the value and
            // unit size are then calculated from both.
            requiPart.Dimensions.Unit.CopyFrom(product.UnitOfMeasure);
            requiPart.Dimensions.CopyFrom(dimensions, false);
            requiPart.Dimensions.CalculateValueAndUnitSize();
            // A null style becomes an empty link.
            requiPart.Style.CopyFrom(style ?? new ProductStyleLink());
            requiPart.Qty = quantity;
            requiPart.UnitCost = cost;
            materials.Add(requiPart);
        }

    }
}
