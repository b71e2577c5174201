/*
 * Loads stock holdings together with the stock movements at their locations, and splits one
 * holding into per-requisition allocations. BeforeLoad adds the movement query to the same
 * MultiQuery as the holdings, and AfterLoad keeps its result in _movements. GetAllocations then
 * reads that cached table, so allocations reflect only the last completed load. The holding rows
 * are exposed through StockHoldingShell, whose mapped fields supply the keys the movements are
 * matched on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Mapsui.Utilities;
using PRS.Avalonia.Modules;

namespace PRS.Avalonia
{
    public class StockHoldingModel : CoreRepository<StockHoldingModel, StockHoldingShell, StockHolding>
    {
        /// <summary>
        /// Movement rows from the last load, or null until AfterLoad has run; while null,
        /// GetAllocations returns only the unallocated row carrying the holding's full Units.
        /// </summary>
        private CoreTable? _movements;
        
        public StockHoldingModel(IModelHost host, Func<Filter<StockHolding>> filter, Func<string>? cachefile = null) : base(host, filter, cachefile)
        {
        }

        /// <summary>
        /// Selects the product image ID as the holding's image column; the shell maps the same path
        /// to ImageID and looks up its bytes through Parent.Images.
        /// </summary>
        protected override System.Linq.Expressions.Expression<Func<StockHolding, Guid>>? ImageColumn => x => x.Product.Image.ID;

        protected override void AfterLoad(MultiQuery query)
        {
            base.AfterLoad(query);
            // Picks the movement table out of the combined query result, replacing whatever an
            // earlier load stored.
            _movements = query.Get<StockMovement>();
        }

        protected override void BeforeLoad(MultiQuery query)
        {
            base.BeforeLoad(query);
            // Fetches the IDs that GetAllocations matches and groups on, plus the dimension values
            // and Units. Rows are sorted by requisition number, and because GroupBy keeps
            // first-seen order, allocations come out in requisition-number order.
            query.Add<StockMovement>(
                FilterBuilder.InQuery(Filter<StockMovement>.Where(x => x.Location.ID), Filter(), x => x.Location.ID), 
                new Columns<StockMovement>()
                    .Add(x => x.ID)
                    .Add(x => x.Job.ID)
                    .Add(x => x.Location.ID)
                    .Add(x => x.Product.ID)
                    .Add(x => x.Style.ID)
                    .Add(x => x.Dimensions.Unit.ID)
                    .Add(x => x.Dimensions.Quantity)
                    .Add(x => x.Dimensions.Length)
                    .Add(x => x.Dimensions.Width)
                    .Add(x => x.Dimensions.Height)
                    .Add(x => x.Dimensions.Weight)
                    .Add(x => x.Dimensions.UnitSize)
                    .Add(x => x.JobRequisitionItem.ID)
                    .Add(x => x.JobRequisitionItem.Job.ID)
                    .Add(x => x.JobRequisitionItem.Requisition.Number)
                    .Add(x => x.JobRequisitionItem.Requisition.Description)
                    .Add(x => x.Units),
                new SortOrder<StockMovement>(x=>x.JobRequisitionItem.Requisition.Number),
                null);
        }

        /// <summary>
        /// Splits a holding into one allocation per requisition item from its movements, matching
        /// on location, product, job, style, unit and unit size, since the movement rows are only
        /// narrowed by the holding filter's locations.
        /// </summary>
        public StockTransactionAllocation[] GetAllocations(StockHoldingShell shell)
        {
            var allocations = new List<StockTransactionAllocation>();
            if (_movements != null)
            {
                // Groups the matching movements by requisition job, item, number and description.
                // Movements with no requisition item share an empty item ID, so they form one
                // "Un-requisitioned items" group. Quantity and Maximum are both the summed Units:
                // for example, movements of 5 and -2 units on one requisition give 3.
                allocations = _movements.Rows
                    .Where(r =>
                        r.Get<StockMovement, Guid>(c => c.Location.ID) == shell.LocationID &&
                        r.Get<StockMovement, Guid>(c => c.Product.ID) == shell.ProductID &&
                        r.Get<StockMovement, Guid>(c => c.Job.ID) == shell.JobID &&
                        r.Get<StockMovement, Guid>(c => c.Style.ID) == shell.StyleID &&
                        r.Get<StockMovement, Guid>(c => c.Dimensions.Unit.ID) == shell.DimensionsUnitID &&
                        string.Equals(r.Get<StockMovement, string>(c => c.Dimensions.UnitSize), shell.DimensionsUnitSize))
                    .GroupBy(r => new Tuple<Guid, Guid, int, string>(
                        r.Get<StockMovement, Guid>(c => c.JobRequisitionItem.Job.ID),
                        r.Get<StockMovement, Guid>(c => c.JobRequisitionItem.ID),
                        r.Get<StockMovement, int>(c => c.JobRequisitionItem.Requisition.Number),
                        r.Get<StockMovement, string>(c => c.JobRequisitionItem.Requisition.Description)
                    ))
                    .Select(g => new StockTransactionAllocation()
                    { 
                        JobID = g.Key.Item1,
                        ID = g.Key.Item2,
                        Description = g.Key.Item2 != Guid.Empty ? $"{g.Key.Item3}: {g.Key.Item4}" : "Un-requisitioned items",
                        Quantity = g.Aggregate(0.0, (t, r) => t + r.Get<StockMovement, double>(c => c.Units)),
                        Maximum = g.Aggregate(0.0, (t, r) => t + r.Get<StockMovement, double>(c => c.Units))
                    })
                    .ToList();
            }
            else
            {
                allocations = new List<StockTransactionAllocation>();
            }

            // This check is also true when there are no groups. When no group has an empty ID, a
            // leading unallocated row takes the rest of the holding: Units 10 with allocations of
            // 3 and 4 gives 3. If an empty-ID group already exists, no row is added and the
            // holding's total is not compared against it.
            if (allocations.All(x => x.ID != Guid.Empty))
            {
                var q = allocations.Aggregate(shell.Units, (t, a) => t - a.Quantity);
                allocations.Insert(0, new StockTransactionAllocation
                {
                    JobID = Guid.Empty,
                    ID = Guid.Empty,
                    Description = "Un-requisitioned Items",
                    Quantity = q,
                    Maximum = q,
                });
            }
            return allocations.ToArray();
        }
    }
}
