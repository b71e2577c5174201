/*
 * Builds stock movements from holdings, groups movements back into holdings with their totals, and
 * loads related holdings and requisition items through the client query layer. CreateMovement
 * copies a holding's key fields into a new movement; AdjustValue uses it to write paired
 * value-adjustment movements. GroupMovements uses IsEqualTo to find movements that share a key,
 * then Recalculate totals each group. Recalculate replaces a holding's totals rather than adding
 * to them, so it needs every movement for that key in one call. LoadRequisitionItems and
 * LoadStockHoldings add the columns they rely on to the column set they query with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public static class StockHoldingExtensions
    {

        /// <summary>
        /// Stamps the current time and copies the job, product, style and location links and the
        /// dimensions from the holding, so the movement lands on the same holding key. Each link's
        /// ID is set before its Synchronise call, and the job's ID is set in the initializer.
        /// </summary>
        public static StockMovement CreateMovement(this IStockHolding holding)
        {
            var movement = new StockMovement()
            {
                Date = DateTime.Now,
                Job = { ID = holding.Job.ID }
            };
            movement.Job.Synchronise(holding.Job);
            movement.Product.ID = holding.Product.ID;
            movement.Product.Synchronise(holding.Product);
            movement.Style.ID = holding.Style.ID;
            movement.Style.Synchronise(holding.Style);
            movement.Location.ID = holding.Location.ID;
            movement.Location.Synchronise(holding.Location);
            movement.Dimensions.CopyFrom(holding.Dimensions);
            return movement;
        }

        /// <summary>
        /// Takes the first remaining movement, gathers every movement that IsEqualTo it, finds or
        /// creates the matching holding, totals the group and removes it, until the list is empty.
        /// Example: A(product P, 5 units), B(P, 3) and C(product Q, 2) give a P holding of 8 units
        /// and a Q holding of 2.
        /// </summary>
        public static List<StockHolding> GroupMovements(this IEnumerable<StockMovement> movements)
        {
            var retVal = new List<StockHolding>();
            var list = movements.ToList();

            while (list.Count > 0)
            {
                var                  firstMovement = list.First();
                List<StockMovement> selected       = list.Where(x => x.IsEqualTo(firstMovement)).ToList();
                
                // When an earlier group already made this holding, Recalculate below replaces its
                // totals with those of this group alone.
                var holding = retVal.FirstOrDefault(x => x.IsEqualTo(firstMovement));
                
                if (holding == null)
                {
                    // A new holding takes its key fields from the group's first movement.
                    holding = new StockHolding();
                    holding.Location.CopyFrom(firstMovement.Location);
                    holding.Product.CopyFrom(firstMovement.Product);
                    holding.Style.CopyFrom(firstMovement.Style);
                    holding.Job.CopyFrom(firstMovement.Job);
                    holding.Dimensions.CopyFrom(firstMovement.Dimensions);
                    
                    retVal.Add(holding);
                }
                
                holding.Recalculate(selected);
                // Removes exactly the movements gathered into this group, so movements that share
                // an ID (for example several unsaved ones) but match another holding stay in the list.
                list.RemoveAll(x => selected.Any(s => ReferenceEquals(s, x)));
            }
            
            return retVal;
        }

        /// <summary>
        /// IDs must match exactly, while each dimension number is compared with IsEffectivelyEqual,
        /// so small floating-point differences do not split a group.
        /// </summary>
        public static bool IsEqualTo(this IStockHolding row1, IStockHolding row2)
        {
            return row1.Product.ID    == row2.Product.ID  &&
                   row1.Location.ID   == row2.Location.ID &&
                   row1.Job.ID        == row2.Job.ID      &&
                   row1.Style.ID      == row2.Style.ID    &&
                   row1.Dimensions.Unit.ID == row2.Dimensions.Unit.ID &&
                   row1.Dimensions.Length.IsEffectivelyEqual(row2.Dimensions.Length) &&
                   row1.Dimensions.Width.IsEffectivelyEqual(row2.Dimensions.Width) &&
                   row1.Dimensions.Height.IsEffectivelyEqual(row2.Dimensions.Height) &&
                   row1.Dimensions.Quantity.IsEffectivelyEqual(row2.Dimensions.Quantity) &&
                   row1.Dimensions.Weight.IsEffectivelyEqual(row2.Dimensions.Weight);
        }

        /// <summary>
        /// Makes the same key comparison on raw CoreRow data, reading row1 as T1 and row2 as T2, so
        /// rows of two different holding types can be compared.
        /// </summary>
        public static bool IsEqualTo<T1, T2>(this CoreRow row1, CoreRow row2)
            where T1 : IStockHolding
            where T2 : IStockHolding
            => row1.Get<T1, Guid>(x => x.Product.ID) == row2.Get<T2, Guid>(x => x.Product.ID) &&
               row1.Get<T1, Guid>(x => x.Location.ID) == row2.Get<T2, Guid>(x => x.Location.ID) &&
               row1.Get<T1, Guid>(x => x.Job.ID) == row2.Get<T2, Guid>(x => x.Job.ID) &&
               row1.Get<T1, Guid>(x => x.Style.ID) == row2.Get<T2, Guid>(x => x.Style.ID) &&
               row1.Get<T1, Guid>(x => x.Dimensions.Unit.ID) == row2.Get<T2, Guid>(x => x.Dimensions.Unit.ID) &&
               row1.Get<T1, double>(x => x.Dimensions.Length).IsEffectivelyEqual(row2.Get<T2, double>(x => x.Dimensions.Length)) &&
               row1.Get<T1, double>(x => x.Dimensions.Width).IsEffectivelyEqual(row2.Get<T2, double>(x => x.Dimensions.Width)) &&
               row1.Get<T1, double>(x => x.Dimensions.Height).IsEffectivelyEqual(row2.Get<T2, double>(x => x.Dimensions.Height)) &&
               row1.Get<T1, double>(x => x.Dimensions.Quantity).IsEffectivelyEqual(row2.Get<T2, double>(x => x.Dimensions.Quantity)) &&
               row1.Get<T1, double>(x => x.Dimensions.Weight).IsEffectivelyEqual(row2.Get<T2, double>(x => x.Dimensions.Weight));

        /// <summary>
        /// Units is the sum of movement units and Value is the sum of units times cost. Available
        /// counts only units whose requisition item ID is empty. AverageValue is Value/Units, or 0
        /// when Units is effectively zero. Example: 10 unallocated units at 2 plus 5 allocated
        /// units at 4 give Units 15, Value 40, Available 10 and AverageValue about 2.667.
        /// </summary>
        public static void Recalculate(this StockHolding holding, IEnumerable<StockMovement> movements)
        {
            // The movements are read four times below, so they go through AsIList before those
            // passes.
            movements = movements.AsIList();
            var units           = movements.Sum(x => x.Units);
            var value           = movements.Select(x => x.Units * x.Cost).Sum();
            var availableunits  = movements.Where(x => x.JobRequisitionItem.ID == Guid.Empty).Sum(x => x.Units);
            holding.Units = units;
            holding.Available = availableunits;
            holding.Qty = movements.Sum(x => x.Units * x.Dimensions.Value);
            holding.Value = value;
            holding.AverageValue = 0.0.IsEffectivelyEqual(units) ? 0.0 : value / units;
            // Weight scales the summed dimensional quantity by the holding's own weight per unit
            // of dimension.
            holding.Weight = holding.Qty * holding.Dimensions.Weight;
        }

        /// <summary>
        /// The required columns are added to the columns the caller passes in. Items are selected
        /// by server-side filtering on the requisition-item IDs of movements that match the
        /// holding's filter, then narrowed in memory to the holding's product, style and
        /// dimensions.
        /// </summary>
        public static IEnumerable<JobRequisitionItem> LoadRequisitionItems(this StockHolding holding, bool alwaysshowunallocated = false, Columns<JobRequisitionItem> columns = null)
        {
            columns ??= Columns.None<JobRequisitionItem>();
            
            columns
                .Add(x => x.ID)
                .Add(x => x.Product.ID)
                .Add(x => x.Style.ID)
                .AddDimensionsColumns<JobRequisitionItem, StockDimensions>(x => x.Dimensions, Dimensions.ColumnsType.Local)
                .Add(x => x.Job.ID)
                .Add(x => x.Job.JobNumber)
                .Add(x => x.Job.Name)
                .Add(x => x.Requisition.Number)
                .Add(x => x.Requisition.Description)
                .Add(x => x.Qty);
            
            var requisitionitems =
                new Client<JobRequisitionItem>()
                    .Query(Filter<JobRequisitionItem>.Where(x => x.ID).InQuery(StockHolding.GetFilter(holding), y => y.JobRequisitionItem.ID),
                        columns)
                    .ToObjects<JobRequisitionItem>()
                    .Where(x =>
                        x.Product.ID == holding.Product.ID 
                        && x.Style.ID == holding.Style.ID
                        && x.Dimensions.Equals(holding.Dimensions));

            // Puts a synthetic, ID-less "Unallocated Items" row first, holding the free quantity,
            // when stock is available or the caller asks for it.
            if (holding.Available > 0.0 | alwaysshowunallocated)
            {
                requisitionitems = new[]
                {
                    new JobRequisitionItem
                    {
                        Qty = holding.Available,
                        Requisition =
                        {
                            Description = "Unallocated Items"
                        }
                    }
                }.Concat(requisitionitems);
            }

            return requisitionitems;
        }

        /// <summary>
        /// For each requisition item, nets the units at this holding's key and writes a pair of
        /// movements: an issue at the current average value and a receipt at the new unit value.
        /// Units stay the same and value changes. Example: 12 units moving from 3.00 to 4.00 give
        /// an issue of 12 at 3 and a receipt of 12 at 4, raising Value by 12. The movements are
        /// returned, not saved.
        /// </summary>
        public static IEnumerable<StockMovement> AdjustValue(this StockHolding holding, double unitvalue, StockMovementBatch batch)
        {
            var retVal = new List<StockMovement>();
            var items =
                Client.Query<StockMovement>(
                    Filter<StockMovement>.Where(x => x.Location.ID).IsEqualTo(holding.Location.ID)
                        .And(x => x.Product.ID).IsEqualTo(holding.Product.ID)
                        .And(x => x.Style.ID).IsEqualTo(holding.Style.ID)
                        .And(x => x.Dimensions).DimensionEquals(holding.Dimensions)
                        .And(x => x.Job.ID).IsEqualTo(holding.Job.ID),
                    Columns.Required<StockMovement>()
                        .Add(x => x.Units)
                ).ToObjects<StockMovement>().ToArray().GroupBy(x => x.JobRequisitionItem.ID);
            
            // Grouping by requisition item keeps each allocation's units at the same allocation
            // after the adjustment.
            foreach (var group in items)
            {
                var units = group.Sum(x => x.Units);
                // Groups that net to zero units need no adjustment and produce no movements.
                if (!units.IsEffectivelyEqual(0.0))
                {
                    var movement1 = holding.CreateMovement();
                    movement1.Employee.ID = batch.Employee.ID;
                    movement1.Issued = units;
                    movement1.Cost = holding.AverageValue;
                    movement1.JobRequisitionItem.ID = group.Key;
                    movement1.Batch.ID = batch.ID;
                    movement1.Notes =
                        $"Adjusting Average Value from ${holding.AverageValue:F2} to ${unitvalue:F2}";
                    retVal.Add(movement1);

                    var movement2 = holding.CreateMovement();
                    // The receipt is dated one tick after the issue, so ordering by date puts the
                    // issue first.
                    movement2.Date = movement1.Date.AddTicks(1);
                    movement2.Employee.ID = batch.Employee.ID;
                    movement2.Received = units;
                    movement2.Cost = unitvalue;
                    movement2.JobRequisitionItem.ID = group.Key;
                    movement2.Batch.ID = batch.ID;
                    movement2.Notes =
                        $"Adjusting Average Value from ${holding.AverageValue:F2} to ${unitvalue:F2}";
                    StockMovement.LinkTransfers(movement1, movement2);
                    retVal.Add(movement2);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns holdings keyed by product, style, location, job and dimensions. When a
        /// dictionary is passed in, movements whose key it already holds are skipped, and the new
        /// results are added to that dictionary.
        /// </summary>
        public static Dictionary<(Guid productid, Guid styleid, Guid locationid, Guid jobid, StockDimensions dimensions), StockHolding> LoadStockHoldings(
                IEnumerable<IStockHolding> mvts, 
                Columns<StockHolding> columns,
                Dictionary<(Guid productid, Guid styleid, Guid locationid, Guid jobid, StockDimensions dimensions), StockHolding> holdings = null,
                IQueryProvider<StockHolding> query = null
            )
        {
            // Uses the default client provider when no query provider is given.
            query ??= Client<StockHolding>.Provider;
                
            // The key fields are always added because the dictionary key below reads all of them
            // from each loaded holding.
            columns.Add(x => x.ID);
            columns.Add(x => x.Product.ID);
            columns.Add(x => x.Location.ID);
            columns.Add(x => x.Style.ID);
            columns.Add(x => x.Job.ID);
            columns.AddDimensionsColumns(x => x.Dimensions, Dimensions.ColumnsType.Local);

            if (holdings is not null)
                mvts = mvts.Where(mvt => 
                    !holdings.ContainsKey((mvt.Product.ID, mvt.Style.ID, mvt.Location.ID, mvt.Job.ID, mvt.Dimensions))).ToArray();
            else
                holdings = new Dictionary<(Guid productid, Guid styleid, Guid locationid, Guid jobid, StockDimensions dimensions), StockHolding>();

            var products        = mvts.Select(x => x.Product.ID).Distinct().ToArray();
            var locations       = mvts.Select(x => x.Location.ID).Distinct().ToArray();
            var styles          = mvts.Select(x => x.Style.ID).Distinct().ToArray();
            var jobs            = mvts.Select(x => x.Job.ID).Distinct().ToArray();

            // Each ID field is filtered on its own list and dimensions are not filtered, so rows
            // can come back for combinations that no movement had. They are still added to the
            // dictionary.
            var rows = query.Query(
                Filter<StockHolding>.Where(x => x.Product.ID).InList(products)
                    .And(x => x.Location.ID).InList(locations)
                    .And(x => x.Style.ID).InList(styles)
                    .And(x => x.Job.ID).InList(jobs)
                , columns
            ).ToObjects<StockHolding>();

            foreach (var holding in rows)
            {
                // A later row with the same key overwrites an earlier one.
                holdings[(holding.Product.ID, holding.Style.ID, holding.Location.ID, holding.Job.ID, holding.Dimensions)] = holding;
            }
            
            return holdings;
        }
    }
}
