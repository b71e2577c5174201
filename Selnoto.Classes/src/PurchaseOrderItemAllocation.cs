/*
 * Records how much of one purchase order line is allocated to a job and, optionally, to one
 * requisition item on that job, plus a posted reference. The nested lookup limits the requisition
 * item picker to items that share the allocation's job and the line's product. Changing the job's
 * ID empties the requisition item link, so an allocation is not left pointing at another job's
 * requisition. The second class is a small link to an allocation that carries its ID with light
 * job and purchase order item links.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<PurchaseOrder>), CanEdit = typeof(CanEdit<PurchaseOrder>), CanDelete = typeof(CanEdit<PurchaseOrder>))]
    [Caption("Allocation")]
    public class PurchaseOrderItemAllocation : Entity, IRemotable, IPersistent, ILicense<ProjectManagementLicense>, IOneToMany<JobRequisitionItem>, IOneToMany<Job>, IOneToMany<PurchaseOrderItem>, IPostableFragment<PurchaseOrder>
    {
        /// <summary>
        /// Feeds the picker behind the JobRequisitionItem property, which names it in its
        /// LookupDefinition attribute.
        /// </summary>
        private class JobRequisitionItemLookup: LookupDefinitionGenerator<JobRequisitionItem, PurchaseOrderItemAllocation>
        {
            /// <summary>
            /// Adds the job ID and the line's product ID to the base filter columns, since
            /// DefineFilter reads exactly these two values from each allocation.
            /// </summary>
            public override Columns<PurchaseOrderItemAllocation> DefineFilterColumns()
            {
                return base.DefineFilterColumns()
                    .Add<Guid>(x => x.Job.ID)
                    .Add<Guid>(x => x.Item.Product.ID);
            }

            /// <summary>
            /// Builds one filter for all the given allocations at once. For example, two
            /// allocations on job A give a single distinct ID and pass on, while one on job A and
            /// one on job B stop here with an empty result.
            /// </summary>
            public override Filter<JobRequisitionItem> DefineFilter(PurchaseOrderItemAllocation[] items)
            {
                var jobIDs = items
                    .Select(x => x.Job.ID)
                    .Distinct()
                    .ToArray();
                if (jobIDs.Length > 1)
                {
                    return new Filter<JobRequisitionItem>().None();
                }
                // With an empty array both IDs fall back to Guid.Empty, so the product check below
                // returns the empty filter.
                var jobID = jobIDs.FirstOrDefault();
                // Only the first allocation's product is used; the job check above does not
                // compare products across allocations.
                var productID = items
                    .Select(x => x.Item.Product.ID)
                    .FirstOrDefault();
                // A line with no product matches nothing, so the picker stays empty rather than
                // listing every requisition item on the job.
                if (productID == Guid.Empty)
                {
                    return new Filter<JobRequisitionItem>().None();
                }
                return Filter<JobRequisitionItem>
                    .Where(x => x.Job.ID)
                    .IsEqualTo(jobID)
                    .And(x => x.Product.ID)
                    .IsEqualTo(productID);
            }

            /// <summary>
            /// Starts from no columns so the picker shows and loads only what FormatDisplay reads.
            /// </summary>
            public override Columns<JobRequisitionItem> DefineColumns()
            {
                return Columns
                    .None<JobRequisitionItem>()
                    .Add(x => x.Job.JobNumber)
                    .Add(x => x.Requisition.Number)
                    .Add(x => x.Requisition.Description);
            }

            /// <summary>
            /// For example job number "J100", requisition 7 and description "Steel" show as "J100:
            /// #7 (Steel)".
            /// </summary>
            public override string FormatDisplay(CoreRow row)
            {
                var jobnum = row.Get<JobRequisitionItem, string>(x => x.Job.JobNumber, true);
                var number = row.Get<JobRequisitionItem, int>(x => x.Requisition.Number, true);
                var description = row.Get<JobRequisitionItem, string>(x => x.Requisition.Description, true);
                return $"{jobnum}: #{number} ({description})";
            }
        }
        
        /// <summary>
        /// Cascade delete, so removing the purchase order line also removes its allocations.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        public PurchaseOrderItemLink Item
        {
            get => GetValue(ref _item);
            set => SetValue(ref _item, value);
        }

        private PurchaseOrderItemLink _item;

        /// <summary>
        /// Editor sequences 1 to 3 set the on-screen order: job, then requisition item, then
        /// quantity.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        [EditorSequence(1)]
        public JobLink Job
        {
            get => GetValue(ref _job);
            set => SetValue(ref _job, value);
        }

        private JobLink _job;

        /// <summary>
        /// Also removed by cascade when its requisition item is deleted; the lookup above supplies
        /// the choices.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        [LookupDefinition(typeof(JobRequisitionItemLookup))]
        [EditorSequence(2)]
        public JobRequisitionItemLink? JobRequisitionItem
        {
            get => GetValue(ref _jobRequisitionItem);
            set => SetValue(ref _jobRequisitionItem, value);
        }

        private JobRequisitionItemLink? _jobRequisitionItem;

        [EditorSequence(3)]
        public double Quantity
        {
            get => GetValue(ref _quantity);
            set => SetValue(ref _quantity, value);
        }

        private double _quantity;
        
        /// <summary>
        /// NullEditor keeps this value off the editor form.
        /// </summary>
        [NullEditor]
        public string PostedReference
        {
            get => GetValue(ref _postedReference);
            set => SetValue(ref _postedReference, value);
        }
        
        private string _postedReference;

        protected override void DoPropertyChanged(string name, object? before, object? after)
        {
            base.DoPropertyChanged(name, before, after);

            // Fires only for the job's ID path, "Job.ID", not for other job fields.
            if (name == $"{nameof(Job)}.{nameof(Entity.ID)}")
            {
                // Sets the ID to empty before Clear, so the requisition choice is reset whenever
                // the job changes.
                JobRequisitionItem.ID = Guid.Empty;
                JobRequisitionItem.Clear();
            }
        }
    }

    /// <summary>
    /// Light link to an allocation, pairing its ID with lightweight job and line links.
    /// </summary>
    public class PurchaseOrderItemAllocationJobLink: EntityLink<PurchaseOrderItemAllocation>
    {
        [NullEditor]
        public override Guid ID
        {
            get => GetValue(ref _id);
            set => SetValue(ref _id, value);
        }

        private Guid _id;

        public LightJobLink Job
        {
            get => GetValue(ref _job);
            set => SetValue(ref _job, value);
        }

        private LightJobLink _job;

        public LightPurchaseOrderItemLink Item
        {
            get => GetValue(ref _item);
            set => SetValue(ref _item, value);
        }

        private LightPurchaseOrderItemLink _item;
    }
}
