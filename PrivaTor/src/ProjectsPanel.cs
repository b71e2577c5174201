/*
 * Shows Job records as a master list with a tabbed detail area, and keeps global settings for
 * which detail tabs show and which stock release write-down method two of the tabs use. The
 * constructor loads ProjectsSettings once into _settings. CreatePages then builds every tab into
 * _pages, keyed by the tab's control type, and applies tab visibility and the stock release method
 * from _settings. The "Projects Settings" setup action edits that same settings object, saves it
 * and applies both again, so open tabs update without rebuilding the pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;


namespace PrivaTor
{
    /// <summary>
    /// Global configuration for the projects panel, edited as a single item through the setup
    /// action in ProjectsPanel.
    /// </summary>
    public class ProjectsSettings : BaseObject, IGlobalConfigurationSettings
    {

        /// <summary>
        /// Keys are the last dot-separated segment of a tab type's entity name, built the same way
        /// here and in ProjectsPanel.SetPageVisible, so the two must stay in step for a tick to
        /// take effect.
        /// </summary>
        [CheckListEditor(typeof(VisiblePanelsGenerator), ColumnWidth = 200, Width = 600)]
        [EditorSequence(2)]
        public Dictionary<string, bool> VisiblePanels { get; set; }

        /// <summary>
        /// Passed to the Summary and Stock Holdings tabs by ProjectsPanel.SetStockRelease.
        /// </summary>
        [EnumLookupEditor(typeof(StockReleaseWriteDownMethod))]
        [EditorSequence(2)]
        public StockReleaseWriteDownMethod StockRelease { get; set; }

        public ProjectsSettings() : base()
        {
            // Starts empty so that lookups in SetPageVisible find nothing and every tab defaults
            // to visible.
            VisiblePanels = [];
        }

        /// <summary>
        /// Supplies the check-list entries for VisiblePanels, one per detail tab, each pairing the
        /// key that SetPageVisible looks up with a caption shown in the editor.
        /// </summary>
        private class VisiblePanelsGenerator : LookupGenerator<object>
        {
            public VisiblePanelsGenerator(object[] items) : base(items)
            {
                // A name such as "A.B.JobDetails" gives the key "JobDetails"; the caption is
                // display text only.
                AddValue(CoreUtils.EntityName(typeof(JobDetails)).Split('.').Last(), "Details");
                AddValue(CoreUtils.EntityName(typeof(JobScopePanel)).Split('.').Last(), "Scopes");
                AddValue(CoreUtils.EntityName(typeof(JobDocumentSetPanel)).Split('.').Last(), "Documents");
                AddValue(CoreUtils.EntityName(typeof(JobStagesPanel)).Split('.').Last(), "Stages");
                AddValue(CoreUtils.EntityName(typeof(JobITPGrid)).Split('.').Last(), "ITPs");
                AddValue(CoreUtils.EntityName(typeof(JobProductMappingsGrid)).Split('.').Last(), "Product Mappings");
                AddValue(CoreUtils.EntityName(typeof(JobProductStylesGrid)).Split('.').Last(), "Product Styles");
                AddValue(CoreUtils.EntityName(typeof(JobSupplierPricingPanel)).Split('.').Last(), "Supplier Pricing");
                AddValue(CoreUtils.EntityName(typeof(JobBillOfMaterialsPanel)).Split('.').Last(), "BOM");
                AddValue(CoreUtils.EntityName(typeof(JobRequisitionPanel)).Split('.').Last(), "Requisitions");
                AddValue(CoreUtils.EntityName(typeof(PrivaTor.Panels.Jobs.JobStockGrid)).Split('.').Last(), "Stock Holdings");
                AddValue(CoreUtils.EntityName(typeof(JobPickingListPanel)).Split('.').Last(), "Picking Lists");
                AddValue(CoreUtils.EntityName(typeof(JobOrderGrid)).Split('.').Last(), "Orders");
                AddValue(CoreUtils.EntityName(typeof(JobDesignPanel)).Split('.').Last(), "Designs");
                AddValue(CoreUtils.EntityName(typeof(ManufacturingGrid)).Split('.').Last(), "Manufacturing");
                AddValue(CoreUtils.EntityName(typeof(ReadyToGoGrid)).Split('.').Last(), "Dispatch");
                AddValue(CoreUtils.EntityName(typeof(DeliveryPanel)).Split('.').Last(), "Deliveries");
                AddValue(CoreUtils.EntityName(typeof(DeliveredOnSiteGrid)).Split('.').Last(), "OnSite");
                AddValue(CoreUtils.EntityName(typeof(TaskPanel)).Split('.').Last(), "Tasks");
                AddValue(CoreUtils.EntityName(typeof(JobEquipmentGrid)).Split('.').Last(), "EquipmentTab");
                AddValue(CoreUtils.EntityName(typeof(JobEmployeePanel)).Split('.').Last(), "Employees");
                AddValue(CoreUtils.EntityName(typeof(JobTrackerGrid)).Split('.').Last(), "Trackers");
                AddValue(CoreUtils.EntityName(typeof(JobAssignmentPanel)).Split('.').Last(), "Assignments");
                AddValue(CoreUtils.EntityName(typeof(JobTimesheetGrid)).Split('.').Last(), "Timesheets");
                AddValue(CoreUtils.EntityName(typeof(JobFormGrid)).Split('.').Last(), "Forms");
                AddValue(CoreUtils.EntityName(typeof(InvoicePanel)).Split('.').Last(), "Invoices");
                AddValue(CoreUtils.EntityName(typeof(JobSpreadsheetGrid)).Split('.').Last(), "Spreadsheets");
                AddValue(CoreUtils.EntityName(typeof(JobSummaryPanel)).Split('.').Last(), "Summary");
            }
        }
    }

    /// <summary>
    /// Master-detail panel over Job records: the master is a ProjectsGrid and each detail tab is a
    /// Job panel or grid built in CreatePages.
    /// </summary>
    public class ProjectsPanel : MasterDetailPanel<Job, ProjectsGrid, ProjectsPanelSettings>
    {

        /// <summary>
        /// Loaded once in the constructor and edited in place by the settings action, so later
        /// calls to SetPagesVisible and SetStockRelease read the edited values.
        /// </summary>
        private ProjectsSettings _settings;

        protected override string MasterCaption
        {
            get { return "Project List"; }
        }

        protected override string DetailCaption
        {
            get { return "Project Details"; }
        }

        protected override string MasterColumnsTag
        {
            get { return "Projects"; }
        }

        /// <summary>
        /// Detail pages keyed by the panel or grid type passed to DoCreatePanel or DoCreateGrid; a
        /// second create for the same type would replace the first entry.
        /// </summary>
        private Dictionary<Type, ObmeLor.Wpf.IMasterDetailPage> _pages = [];

        public ProjectsPanel()
            : base()
        {
            _settings = new GlobalConfiguration<ProjectsSettings>().Load(true);
        }

        protected override void DoSplitPanelChanged()
        {
            base.DoSplitPanelChanged();
            // Multi-selection in the project list is on only while the split panel shows its Top
            // view, and it is switched off for every other view.
            MasterGrid.Options.MultiSelect = _splitPanel.View == DynamicSplitPanelView.Top;
        }
        /// <summary>
        /// Shows or hides one tab; a type with no entry in VisiblePanels stays visible, so only an
        /// explicit false hides a tab.
        /// </summary>
        private void SetPageVisible(Type type, ObmeLor.Wpf.IMasterDetailPage page)
        {
            if (page is null)
                return;
            // Builds the key the same way VisiblePanelsGenerator does, so for example JobDetails
            // looks up "JobDetails".
            if (_settings.VisiblePanels.TryGetValue(CoreUtils.EntityName(type).Split('.').Last(), out var visible))
            {
                page.Tab.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
            else
            {
                page.Tab.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Copies the configured write-down method into the two pages that take it; a page is
        /// skipped if it was not stored in _pages or does not wrap the expected panel type.
        /// </summary>
        private void SetStockRelease()
        {
            // Unwraps the stored page to reach the hosted JobSummaryPanel instance.
            if (_pages.TryGetValue(typeof(JobSummaryPanel), out var page)
                && page is ObmeLor.Wpf.IMasterDetailPanelPage panelPage
                && panelPage.Panel is JobSummaryPanel summary)
                summary.StockRelease = _settings.StockRelease;

            // The same unwrapping for the Stock Holdings page, which is created through
            // DoCreatePanel and so wraps JobStockGrid as a panel.
            if (_pages.TryGetValue(typeof(PrivaTor.Panels.Jobs.JobStockGrid), out var stockPage)
                && stockPage is ObmeLor.Wpf.IMasterDetailPanelPage stockPanelPage
                && stockPanelPage.Panel is PrivaTor.Panels.Jobs.JobStockGrid stockGrid)
                stockGrid.StockRelease = _settings.StockRelease;
        }
        private void SetPagesVisible()
        {
            // Entries whose page is null are skipped.
            var allpages = _pages.Where(x => x.Value is not null);
            foreach (var page in allpages)
            {
                SetPageVisible(page.Key, page.Value);
            }
        }

        /// <summary>
        /// Wraps a panel type in a JobDetailPanel page with its permission check and caption, and
        /// records the page under the panel type so settings can find it later.
        /// </summary>
        private void DoCreatePanel<TPanel>(Func<bool> cancreate, string caption)
            where TPanel : class, IBasePanel, ObmeLor.Wpf.IMasterDetailControl<Job>, new()
        {
            _pages[typeof(TPanel)] = CreatePage<JobDetailPanel<TPanel>>(cancreate, caption);
        }
        /// <summary>
        /// Grid counterpart of DoCreatePanel: the page wraps a JobDetailGrid for the entity type,
        /// but is stored under the grid type, which is also what SetPageVisible builds its key
        /// from.
        /// </summary>
        private void DoCreateGrid<TGrid, TEntity>(Func<bool> cancreate, string caption)
            where TGrid : DynamicGrid<TEntity>, ObmeLor.Core.IDataModelSource, ObmeLor.Wpf.IMasterDetailControl<Job, TEntity>, new()
            where TEntity : BaseObject, new()
        {
            _pages[typeof(TGrid)] = CreatePage<JobDetailGrid<TGrid, TEntity>>(cancreate, caption);
        }

        protected override void CreatePages()
        {
            // Tabs are created in this order; each one except Details depends on a view
            // permission, which for several tabs, such as Orders, Designs and Tasks, is checked on
            // a related entity type rather than the tab's own.
            DoCreatePanel<JobDetails>(() => true, "Details");
            DoCreatePanel<JobScopePanel>(Security.CanView<JobScope>, "Scopes");
            DoCreatePanel<JobDocumentSetPanel>(Security.CanView<JobDocumentSet>, "Documents");
            DoCreatePanel<JobStagesPanel>(Security.CanView<JobStage>, "Stages");
            DoCreateGrid<JobITPGrid, JobITP>(Security.CanView<JobITP>, "ITPs");
            DoCreateGrid<JobProductMappingsGrid, JobProductMapping>(Security.CanView<JobProductMapping>, "Product Mappings");
            DoCreateGrid<JobProductStylesGrid, JobStyle>(Security.CanView<JobStyle>, "Product Styles");
            DoCreatePanel<JobSupplierPricingPanel>(Security.CanView<SupplierProduct>, "Supplier Pricing");
            DoCreatePanel<JobBillOfMaterialsPanel>(Security.CanView<JobBillOfMaterials>, "BOM");
            DoCreatePanel<JobRequisitionPanel>(Security.CanView<JobRequisition>, "Requisitions");
            DoCreatePanel<PrivaTor.Panels.Jobs.JobStockGrid>(Security.CanView<StockHolding>, "Stock Holdings");
            DoCreatePanel<JobPickingListPanel>(Security.CanView<PickingList>, "Picking Lists");
            DoCreateGrid<JobOrderGrid, ConsolidatedPurchaseOrderItem>(Security.CanView<PurchaseOrderItem>, "Orders");
            DoCreatePanel<JobDesignPanel>(Security.CanView<Setout>, "Designs");
            DoCreateGrid<ManufacturingGrid, ManufacturingPacket>(Security.CanView<ManufacturingPacket>, "Manufacturing");
            DoCreateGrid<ReadyToGoGrid, DeliveryItem>(Security.CanView<DeliveryItem>, "Dispatch");
            DoCreatePanel<DeliveryPanel>(Security.CanView<Delivery>, "Deliveries");
            DoCreateGrid<DeliveredOnSiteGrid, DeliveryItem>(Security.CanView<DeliveryItem>, "OnSite");
            DoCreatePanel<TaskPanel>(Security.CanView<Kanban>, "Tasks");
            DoCreateGrid<JobEquipmentGrid, JobEquipment>(Security.CanView<Equipment>, "Equipment");
            DoCreatePanel<JobEmployeePanel>(Security.CanView<Employee>, "Employees");
            DoCreateGrid<JobTrackerGrid, JobTracker>(Security.CanView<GPSTracker>, "Trackers");
            DoCreatePanel<JobAssignmentPanel>(Security.CanView<Assignment>, "Assignments");
            DoCreateGrid<JobTimesheetGrid, TimeSheet>(Security.CanView<TimeSheet>, "Timesheets");
            DoCreateGrid<JobFormGrid, JobForm>(Security.CanView<JobForm>, "Forms");
            DoCreatePanel<InvoicePanel>(Security.CanView<Invoice>, "Invoices");
            DoCreateGrid<JobSpreadsheetGrid, Selnoto.Classes.JobSpreadsheet>(Security.CanView<Selnoto.Classes.JobSpreadsheet>, "Spreadsheets");
            DoCreatePanel<JobSummaryPanel>(Security.CanView<JobMaterial>, "Summary");

            // Settings are applied only once all pages exist, because both methods look pages up
            // in _pages.
            SetPagesVisible();
            SetStockRelease();
        }


        protected override void AfterLoadSettings(ProjectsPanelSettings settings)
        {

        }

        protected override void BeforeSaveSettings(ProjectsPanelSettings settings)
        {

        }

        public override void CreateToolbarButtons(IPanelHost host)
        {
            // Adds a setup action that edits the shared settings object and applies the result
            // straight away.
            host.CreateSetupAction(new PanelAction()
            {
                Caption = "Projects Settings",
                ImageSource = PRS.Shared.Lucide.pencil_ruler,
                OnExecute = (action) =>
                {
                    // _settings itself is passed to the editor, and saving and reapplying happen
                    // only when EditItems returns true.
                    if (new DynamicItemsListGrid<ProjectsSettings>().EditItems([_settings]))
                    {
                        // Saves before applying, and the two apply calls run again so that tabs
                        // and the stock release method reflect the edit without rebuilding the
                        // pages.
                        new GlobalConfiguration<ProjectsSettings>().Save(_settings);
                        SetPagesVisible();
                        SetStockRelease();
                    }
                }
            });            

            // Project-related setup actions, followed by a system-wide one, make up the first
            // group.
            ProjectSetupActions.ProjectTypes(host);
            ProjectSetupActions.JobStageTypes(host);
            ProjectSetupActions.JobStatuses(host);
            ProjectSetupActions.DocumentMilestones(host);
            ProjectSetupActions.JobScopeStatuses(host);
            ProjectSetupActions.JobRetentionTypes(host);
            ProjectSetupActions.DrawingTemplates(host);

            SystemSetupActions.ERPStatuses(host);

            // Separators split the setup menu into groups: the lookups above, spreadsheet
            // templates, then setout and manufacturing packet sets.
            host.CreateSetupSeparator();

            ProjectSetupActions.JobSpreadsheetTemplates(host);

            host.CreateSetupSeparator();

            ProjectSetupActions.SetoutGroups(host);
            ProjectSetupActions.ManufacturingPacketSets(host);

            // Called last, so any setup actions added by the base class come after the ones added
            // here.
            base.CreateToolbarButtons(host);
        }
    }
}
