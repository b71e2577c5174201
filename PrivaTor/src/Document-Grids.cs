/*
 * Declares one grid class per document type, each closing a generic document grid over three
 * types, such as BillDocument, Bill and BillLink. The constructors only call the base, so loading,
 * display and editing come from the generic base grids. The one exception is the milestone file
 * grid, which switches off the superseded column. DigitalFormDocumentGrid is the only class here
 * built on DynamicDocumentDataGrid instead of DynamicDocumentGrid.
 */
using System.Linq.Expressions;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;

using Selnoto.Classes;

namespace PrivaTor
{
    /// <summary>
    /// The base grid takes its behaviour from the type arguments; this constructor adds nothing, so
    /// Bill documents get the base defaults unchanged.
    /// </summary>
    public class BillDocumentGrid : DynamicDocumentGrid<BillDocument, Bill, BillLink>
    {
        public BillDocumentGrid() : base()
        {
        }

    }

    public class ConsigmentDocumentGrid : DynamicDocumentGrid<ConsignmentDocument, Consignment, ConsignmentLink>
    {
        public ConsigmentDocumentGrid() : base()
        {
        }

    }
    public class CostSheetDocumentGrid : DynamicDocumentGrid<CostSheetDocument, CostSheet, CostSheetLink>
    {
        public CostSheetDocumentGrid() : base()
        {
        }

    }

    public class DeliveryDocumentGrid : DynamicDocumentGrid<DeliveryDocument, Delivery, DeliveryLink>
    {
        public DeliveryDocumentGrid() : base()
        {
        }

    }

    /// <summary>
    /// Built on DynamicDocumentDataGrid rather than DynamicDocumentGrid, so anything that differs
    /// between those two bases applies to digital form documents alone in this file.
    /// </summary>
    public class DigitalFormDocumentGrid : DynamicDocumentDataGrid<DigitalFormDocument, DigitalForm, DigitalFormLink>
    {
        public DigitalFormDocumentGrid() : base()
        {
        }

    }

    public class EmployeeDocumentGrid : DynamicDocumentGrid<EmployeeDocument, Employee, EmployeeLink>
    {

        public EmployeeDocumentGrid() : base()
        {
        }

    }

    public class EmployeeQualificationDocumentGrid : DynamicDocumentGrid<EmployeeQualificationDocument, EmployeeQualification, EmployeeQualificationLink>
    {
        public EmployeeQualificationDocumentGrid() : base()
        {
        }

    }

    public class EquipmentDocumentGrid : DynamicDocumentGrid<EquipmentDocument, Equipment, EquipmentLink>
    {
        public EquipmentDocumentGrid() : base()
        {
        }

    }

    public class JobDocumentGrid : DynamicDocumentGrid<JobDocument, Job, JobLink>
    {
        public JobDocumentGrid() : base()
        {
        }

    }

    public class JobDocumentSetMileStoneFileGrid : DynamicDocumentGrid<JobDocumentSetMileStoneFile, JobDocumentSetMileStone, JobDocumentSetMileStoneLink>
    {
        public JobDocumentSetMileStoneFileGrid() : base()
        {
            // Milestone files are the only grid in this file that turns off ShowSupercededColumn;
            // setting it in the constructor makes it hold from the grid's creation.
            ShowSupercededColumn = false;
        }

    }

    /// <summary>
    /// The type arguments are JobScopeDocument, JobScope and JobScopeLink, so this grid lists
    /// documents of job scopes despite the Financial in its name.
    /// </summary>
    public class JobFinancialDocumentGrid : DynamicDocumentGrid<JobScopeDocument, JobScope, JobScopeLink>
    {
        public JobFinancialDocumentGrid() : base()
        {
        }

    }

    public class JobITPDocumentGrid : DynamicDocumentGrid<JobITPDocument, JobITP, JobITPLink>
    {
        public JobITPDocumentGrid() : base()
        {
        }

    }

    public class JobRequisitionDocumentGrid : DynamicDocumentGrid<JobRequisitionDocument, JobRequisition, JobRequisitionLink>
    {
        public JobRequisitionDocumentGrid() : base()
        {
        }

    }

    public class KanbanDocumentGrid : DynamicDocumentGrid<KanbanDocument, Kanban, KanbanLink>
    {
        public KanbanDocumentGrid() : base()
        {
        }

    }

    public class LeaveRequestDocumentGrid : DynamicDocumentGrid<LeaveRequestDocument, LeaveRequest, LeaveRequestLink>
    {
        public LeaveRequestDocumentGrid() : base()
        {
        }

    }
    public class NotificationDocumentGrid : DynamicDocumentGrid<NotificationDocument, Notification, NotificationLink>
    {
        public NotificationDocumentGrid() : base()
        {
        }

    }

    public class PickingListDocumentGrid : DynamicDocumentGrid<PickingListDocument, PickingList, PickingListLink>
    {

        public PickingListDocumentGrid() : base()
        {
        }

    }

    public class PurchaseOrderDocumentGrid : DynamicDocumentGrid<PurchaseOrderDocument, PurchaseOrder, PurchaseOrderLink>
    {

        public PurchaseOrderDocumentGrid() : base()
        {
        }

    }

    public class QuoteDocumentGrid : DynamicDocumentGrid<QuoteDocument, Quote, QuoteLink>
    {

        public QuoteDocumentGrid() : base()
        {
        }

    }

    public class SetoutDocumentGrid : DynamicDocumentGrid<SetoutDocument, Setout, SetoutLink>
    {

        public SetoutDocumentGrid() : base()
        {
        }

    }

    public class StockMovementBatchDocumentGrid : 
        DynamicDocumentGrid<StockMovementBatchDocument, StockMovementBatch, StockMovementBatchLink>
    {
        public StockMovementBatchDocumentGrid() : base()
        {
        }

    }
}
