/*
 * Defines a purchase order line entity whose rows are built by a union query rather than stored,
 * and the generator that builds them. The generator maps two source tables onto the entity's
 * fields. Each purchase order item contributes its unallocated quantity, and each allocation
 * contributes its quantity, converted when a unit conversion is set. The entity's properties read
 * and write through the base class's GetValue and SetValue.
 */
using System.Linq.Expressions;

using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    
    /// <summary>
    /// Rows come from the generator's union query rather than from a stored table.
    /// </summary>
    [AutoEntity(typeof(ConsolidatedPurchaseOrderItemGenerator))]
    [EntitySecurity(typeof(CanView<PurchaseOrderItem>), typeof(CanEdit<PurchaseOrder>), typeof(CanEdit<PurchaseOrder>))]
    public class ConsolidatedPurchaseOrderItem : Entity, IRemotable, IPersistent, IConsolidatedPurchaseOrderItem, ILicense<AccountsPayableLicense>
    {
        /// <summary>
        /// Runs once per type before first use, so the default columns are registered a single
        /// time. PONumber, Product, Style and Size are reached through the linked order item.
        /// </summary>
        static ConsolidatedPurchaseOrderItem()
        {
            DefaultColumns.Add<ConsolidatedPurchaseOrderItem>(x => x.OrderItem.PurchaseOrder.PONumber, caption: "PONumber");
            DefaultColumns.Add<ConsolidatedPurchaseOrderItem>(x => x.OrderItem.Description);
            DefaultColumns.Add<ConsolidatedPurchaseOrderItem>(x => x.OrderItem.Product.Code, width: 100, caption: "Product");
            DefaultColumns.Add<ConsolidatedPurchaseOrderItem>(x => x.OrderItem.Style.Code, width: 100, caption: "Style");
            DefaultColumns.Add<ConsolidatedPurchaseOrderItem>(x => x.OrderItem.Dimensions.UnitSize, width: 70, caption: "Size");
            DefaultColumns.Add<ConsolidatedPurchaseOrderItem>(x => x.Job.JobNumber, width: 70, caption: "Job");
            DefaultColumns.Add<ConsolidatedPurchaseOrderItem>(x => x.Qty, width: 50);
        }

        /// <summary>
        /// Backing fields for the properties below. The union fills OrderItem, JobRequisitionItem
        /// and Job only by their IDs.
        /// </summary>
        private PurchaseOrderItemLink _orderItem;
        private JobRequisitionItemLink _jobRequisitionItem;
        private JobLink _job;
        private double _qty;

        public PurchaseOrderItemLink OrderItem { get => GetValue(ref _orderItem); set => SetValue(ref _orderItem, value); }
        /// <summary>
        /// Rows from order items carry Guid.Empty here, so a non-empty ID marks a row that came
        /// from an allocation.
        /// </summary>
        public JobRequisitionItemLink JobRequisitionItem { get => GetValue(ref _jobRequisitionItem); set => SetValue(ref _jobRequisitionItem, value); }
        public JobLink Job { get => GetValue(ref _job); set => SetValue(ref _job, value); }
        /// <summary>
        /// Holds either the order item's Unallocated value or the allocation's converted quantity,
        /// as mapped in the generator's Configure.
        /// </summary>
        public double Qty { get => GetValue(ref _qty); set => SetValue(ref _qty, value); }
    }

    /// <summary>
    /// Merges unallocated order item quantities and job allocations into one list, one row per job.
    /// </summary>
    public class ConsolidatedPurchaseOrderItemGenerator : AutoEntityUnionGenerator<IConsolidatedPurchaseOrderItem>
    {
        /// <summary>
        /// Rows of the union are identified by the single ID column.
        /// </summary>
        public override Column<IConsolidatedPurchaseOrderItem>[] IDColumns
        {
            get
            {
                return new[] { new Column<IConsolidatedPurchaseOrderItem>(x => x.ID) };
            }
        }

        /// <summary>
        /// Each AliasField pairs an entity field with the source expression that fills it. For
        /// allocations, Qty uses an If formula: when the item's unit Conversion is empty, Quantity
        /// passes through unchanged. Otherwise Quantity is divided by the item's Dimensions.Value,
        /// so a Quantity of 12 with a Value of 3 yields 4.
        /// </summary>
        protected override void Configure()
        {
            // Each order item adds a row with its unallocated quantity under the item's own job,
            // with no requisition item.
            AddTable<PurchaseOrderItem>(null)
                .AliasField(x => x.Job.ID, x => x.Job.ID)
                .AliasField(x => x.OrderItem.ID, x => x.ID)
                .AliasField(x => x.Qty, x => x.Unallocated)
                .AddConstant<Guid>(x => x.JobRequisitionItem.ID, Guid.Empty);

            // Each allocation adds a row against its parent order item, under the allocation's job
            // and requisition item.
            AddTable<PurchaseOrderItemAllocation>(null)
                .AliasField(x => x.Job.ID, x => x.Job.ID)
                .AliasField(x => x.OrderItem.ID, x => x.Item.ID)
                .AliasField(x => x.Qty, ComplexFormulaGenerator.If<PurchaseOrderItemAllocation, string, double>(
                    ComplexFormulaGenerator.Property<PurchaseOrderItemAllocation, string>(x => x.Item.Dimensions.Unit.Conversion),
                    Condition.EqualTo,
                    ComplexFormulaGenerator.Constant<PurchaseOrderItemAllocation, string>(""),
                    ""
                )
                .Then(
                    ComplexFormulaGenerator.Property<PurchaseOrderItemAllocation, double>(x => x.Quantity)
                )
                .Else(
                    ComplexFormulaGenerator.Formula<PurchaseOrderItemAllocation, double>(
                        FormulaOperator.Divide,
                        ComplexFormulaGenerator.Property<PurchaseOrderItemAllocation, double>(x => x.Quantity),
                        ComplexFormulaGenerator.Property<PurchaseOrderItemAllocation, double>(x => x.Item.Dimensions.Value)
                    )
                ))
                .AliasField(x => x.JobRequisitionItem.ID, x => x.JobRequisitionItem.ID);
        }

        /// <summary>
        /// Duplicate rows across the two tables are dropped from the union.
        /// </summary>
        public override bool Distinct
        {
            get
            {
                return true;
            }
        }
    }
}
