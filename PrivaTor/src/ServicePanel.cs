/*
 * Master-detail screen for service jobs: ServiceGrid is the master list and tabs show details of
 * the selected job. The panel settings hold the master ID, the split view (combined by default)
 * and the anchor width (300 by default); NullEditor keeps these out of editors. The Details page
 * is always created. Each other page is created only when the user can view its entity type.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class ServicePanelSettings : BaseObject, IUserConfigurationSettings, IMasterDetailSettings, ISplitPanelSettings
    {
        [NullEditor]
        public Guid MasterID { get; set; }
        [NullEditor]
        public DynamicSplitPanelView ViewType { get; set; } = DynamicSplitPanelView.Combined;
        [NullEditor]
        public double AnchorWidth { get; set; } = 300;
    }

    public class ServicePanel : MasterDetailPanel<Job, ServiceGrid, ServicePanelSettings>
    {
        
        protected override string MasterCaption => "Service Jobs";
        protected override string DetailCaption => "Job Details";
        protected override string MasterColumnsTag => "Service";

        protected override void CreatePages()
        {
            // This is the only page created without a permission check.
            CreatePage<JobDetailPanel<JobDetails>>("Details");
            CreatePage<JobDetailGrid<JobOrderGrid, ConsolidatedPurchaseOrderItem>>(
                Security.CanView<PurchaseOrderItem>,
                "Orders");
            CreatePage<JobDetailPanel<JobPickingListPanel>>(
                Security.CanView<PickingList>,
                "Picking Lists");
            CreatePage<JobDetailGrid<JobAssignmentGrid, Assignment>>(
                Security.CanView<Assignment>,
                "Assignments");
            CreatePage<JobDetailGrid<JobFormGrid, JobForm>>(
                Security.CanView<JobForm>,
                "Forms"
            );

            CreatePage<JobDetailPanel<InvoicePanel>>(
                Security.CanView<Invoice>,
                "Invoices");
        }

        protected override void AfterLoadSettings(ServicePanelSettings settings)
        {
        }

        protected override void BeforeSaveSettings(ServicePanelSettings settings)
        {
        }

        /// <summary>
        /// Only the job status setup actions are added to the host toolbar.
        /// </summary>
        public override void CreateToolbarButtons(IPanelHost host)
        {
            ProjectSetupActions.JobStatuses(host);
        }
    }
}
