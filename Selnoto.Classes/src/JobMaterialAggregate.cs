/*
 * Builds job material rows from several source tables and defines three totals per job material.
 * Each aggregate sums one numeric field of a source entity: requisition item Qty, picking list
 * item Quantity or stock movement Units. It counts the source rows whose linked job, product,
 * style and Dimensions.GetLinks fields equal those of the JobMaterial, and two of the aggregates
 * also apply a filter. The union generator reads StockMovement, JobBillOfMaterialsItem,
 * JobRequisitionItem, PurchaseOrderItem and PurchaseOrderItemAllocation rows through IJobMaterial.
 * It keys each row on job, product, style, unit and the size fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;
// ReSharper disable InconsistentNaming

namespace Selnoto.Classes
{
    public class JobMaterialRequisitionsAggregate : CoreAggregate<JobMaterial, JobRequisitionItem, double>
    {
        public override Expression<Func<JobRequisitionItem, double>> Aggregate => _ => _.Qty;
        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        public override Dictionary<Expression<Func<JobRequisitionItem, object>>, Expression<Func<JobMaterial, object>>>
            Links
        {
            get
            {
                // Each entry pairs a requisition item path with the JobMaterial path it must
                // equal. The job ID is read through the item's parent requisition, not from the
                // item itself.
                var result = new Dictionary<Expression<Func<JobRequisitionItem, object>>, Expression<Func<JobMaterial, object>>>
                {
                    { JobMaterialRequisitionItem => JobMaterialRequisitionItem.Requisition.Job.ID, JobMaterial => JobMaterial.Job.ID },
                    { JobMaterialRequisitionItem => JobMaterialRequisitionItem.Product.ID, JobMaterial => JobMaterial.Product.ID },
                    { JobMaterialRequisitionItem => JobMaterialRequisitionItem.Style.ID, JobMaterial => JobMaterial.Style.ID }

                };
                // The dimension links are added after the three fixed keys, so dimension fields
                // also have to match.
                result.AddRange(Dimensions.GetLinks<JobRequisitionItem, JobMaterial>(_ => _.Dimensions, _ => _.Dimensions));
                return result;
            }
        }

        /// <summary>
        /// Only items whose requisition has an Approved date and which have no Cancelled date are
        /// summed. Both checks treat DateTime.MinValue as meaning no date.
        /// </summary>
        public override Filter<JobRequisitionItem> Filter => Filter<JobRequisitionItem>.Where(_ => _.Requisition.Approved).IsNotEqualTo(DateTime.MinValue).And(_ => _.Cancelled).IsEqualTo(DateTime.MinValue);
    }

    public class JobMaterialPickingListsAggregate : CoreAggregate<JobMaterial, PickingListItem, double>
    {
        public override Expression<Func<PickingListItem, double>> Aggregate => _ => _.Quantity;
        public override AggregateCalculation Calculation => AggregateCalculation.Sum;
        public override Dictionary<Expression<Func<PickingListItem, object>>, Expression<Func<JobMaterial, object>>>
            Links
        {
            get
            {
                // Here the job ID is read through the item's parent picking list.
                var result =
                    new Dictionary<Expression<Func<PickingListItem, object>>, Expression<Func<JobMaterial, object>>>
                    {
                        {
                            RequisitionItem => RequisitionItem.PickingList.Job.ID, JobMaterial => JobMaterial.Job.ID
                        },
                        {
                            RequisitionItem => RequisitionItem.Product.ID, JobMaterial => JobMaterial.Product.ID
                        },
                        {
                            RequisitionItem => RequisitionItem.Style.ID, JobMaterial => JobMaterial.Style.ID
                        }
                    };
                result.AddRange(Dimensions.GetLinks<PickingListItem,JobMaterial>(x=>x.Dimensions, x=>x.Dimensions));
                return result;
            }
        }

        /// <summary>
        /// Only items on lists whose Filled date is still DateTime.MinValue are summed. Once a list
        /// gets a Filled date, its quantities leave this total.
        /// </summary>
        public override Filter<PickingListItem> Filter =>
            Filter<PickingListItem>.Where(_ => _.PickingList.Filled).IsEqualTo(DateTime.MinValue);
    }

    public class JobMaterialReservedStockAggregate : CoreAggregate<JobMaterial, StockMovement, double>
    {
        public override Expression<Func<StockMovement, double>> Aggregate => _ => _.Units;
        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        public override Dictionary<Expression<Func<StockMovement, object>>, Expression<Func<JobMaterial, object>>> Links
        {
            get
            {
                // A stock movement carries its own Job, so the job ID is linked directly rather
                // than through a parent document.
                var result = new Dictionary<Expression<Func<StockMovement, object>>, Expression<Func<JobMaterial, object>>>
                {
                    { StockMovement => StockMovement.Job.ID, JobMaterial => JobMaterial.Job.ID },
                    { StockMovement => StockMovement.Product.ID, JobMaterial => JobMaterial.Product.ID },
                    { StockMovement => StockMovement.Style.ID, JobMaterial => JobMaterial.Style.ID }
                };
                result.AddRange(Dimensions.GetLinks<StockMovement, JobMaterial>(x => x.Dimensions, x => x.Dimensions));
                return result;
            }
        }
    }

    public class JobMaterialUnionGenerator : AutoEntityUnionGenerator<IJobMaterial>
    {
        protected override void Configure()
        {
            AddTable<StockMovement>();
            AddTable<JobBillOfMaterialsItem>();
            AddTable<JobRequisitionItem>();
            AddTable<PurchaseOrderItem>();

            // An allocation holds its product and style on its Item. These aliases feed
            // Item.Product.ID and Item.Style.ID into the union's Product.ID and Style.ID columns.
            var a = AddTable<PurchaseOrderItemAllocation>().AliasField<Guid>(x => x.Product.ID, x => x.Item.Product.ID).AliasField<Guid>(x => x.Style.ID, x => x.Item.Style.ID);

            // Each local StockDimensions column gets the same remapping. The union's Dimensions
            // sub-column is read from the allocation's Item.Dimensions.
            foreach (var column in Dimensions.LocalColumns<StockDimensions>())
                a.AliasField(Column<IJobMaterial>.SubColumn<StockDimensions>(x => x.Dimensions, column), Column<PurchaseOrderItemAllocation>.SubColumn<StockDimensions>(x => x.Item.Dimensions, column));
        }

        /// <summary>
        /// With Distinct on, identical rows coming from different tables appear once.
        /// </summary>
        public override bool Distinct => true;

        /// <summary>
        /// These columns form the row identity. Two rows that match on job, product and style but
        /// differ in any of Unit.ID, Quantity, Length, Width, Height or Weight are separate
        /// materials.
        /// </summary>
        public override Column<IJobMaterial>[] IDColumns => new Column<IJobMaterial>[]
        {
            new Column<IJobMaterial>(x => x.Job.ID),
            new Column<IJobMaterial>(x => x.Product.ID),
            new Column<IJobMaterial>(x => x.Style.ID),
            new Column<IJobMaterial>(x => x.Dimensions.Unit.ID),
            new Column<IJobMaterial>(x => x.Dimensions.Quantity),
            new Column<IJobMaterial>(x => x.Dimensions.Length),
            new Column<IJobMaterial>(x => x.Dimensions.Width),
            new Column<IJobMaterial>(x => x.Dimensions.Height),
            new Column<IJobMaterial>(x => x.Dimensions.Weight)
        };
    }

}
