/*
 * Lists stock holdings that could replace a job requisition item's stock: same product, some
 * quantity available, but a different style or any differing compared dimension. Assigning JRI or
 * FreeStockOnly stores the value and immediately calls Refresh. The first Reload sets the
 * initialized flag, so setters pass true as Refresh's first argument only until a reload has run.
 * With no item set, the grid returns no rows.
 */
using ObmeLor.Core;
using System;
using System.Linq;
using ObmeLor.DynamicGrid;
using System.Threading;
using Selnoto.Classes;

namespace PrivaTor
{
    public class ReservationManagementSubstitutionGrid : DynamicDataGrid<StockHolding>
    {
        /// <summary>
        /// Stays false until Reload first runs, which flips the first argument the setters pass to
        /// Refresh.
        /// </summary>
        private bool initialized = false;

        private JobRequisitionItem jri;
        public JobRequisitionItem JRI
        {
            get { return jri; }
            set
            {
                jri = value;
                // Every assignment refreshes, even when the same item is assigned again.
                Refresh(!initialized, true);
            }
        }

        private bool freeStockOnly = false;
        public bool FreeStockOnly
        {
            get { return freeStockOnly; }
            set
            {
                freeStockOnly = value;
                Refresh(!initialized, true);
            }
        }

        public bool UpdateStyle { get; set; }

        bool SubstituteProduct(CoreRow row)
        {
            return true;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            // Clears every grid option on each reconfigure.
            options.Clear();
        }

        protected override DynamicGridColumns LoadColumns()
        {
            var columns = new DynamicGridColumns<StockHolding>();
            columns.Add(x => x.Dimensions.UnitSize, 100, "Substitutes", "", Alignment.AlignCenter);

            columns.Add(x => x.Style.Description, 0, "Style", "", Alignment.AlignCenter);
            columns.Add(x => x.Location.Code, 100, "Location", "", Alignment.AlignCenter);
            columns.Add(x => x.Job.JobNumber, 70, "Job", "", Alignment.AlignCenter);
            // "F2" shows Available with two decimals, so 3.5 displays as 3.50.
            columns.Add(x => x.Available, 60, "Avail.", "F2", Alignment.AlignCenter);
            return columns;
        }

        protected override void Init()
        {
            base.Init();
            // These cover the fields Reload's filter compares and the visible columns read, and
            // the loop below adds every column in StockHolding.Columns.
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.Job.JobNumber);
            HiddenColumns.Add(x => x.Job.Name);
            HiddenColumns.Add(x => x.Style.ID);
            HiddenColumns.Add(x => x.Style.Code);
            HiddenColumns.Add(x => x.Style.Description);
            HiddenColumns.Add(x => x.Dimensions.UnitSize);
            HiddenColumns.Add(x => x.Dimensions.Length);
            HiddenColumns.Add(x => x.Dimensions.Width);
            HiddenColumns.Add(x => x.Dimensions.Height);
            HiddenColumns.Add(x => x.Dimensions.Weight);
            HiddenColumns.Add(x => x.Dimensions.Quantity);
            HiddenColumns.Add(x => x.Dimensions.Value);
            HiddenColumns.Add(x => x.Dimensions.Unit.ID);
            HiddenColumns.Add(x => x.Dimensions.Unit.HasLength);
            HiddenColumns.Add(x => x.Dimensions.Unit.HasHeight);
            HiddenColumns.Add(x => x.Dimensions.Unit.HasWidth);
            HiddenColumns.Add(x => x.Dimensions.Unit.HasWeight);
            HiddenColumns.Add(x => x.Dimensions.Unit.HasQuantity);
            HiddenColumns.Add(x => x.Dimensions.Unit.Formula);
            HiddenColumns.Add(x => x.Dimensions.Unit.Format);
            HiddenColumns.Add(x => x.Dimensions.Unit.Code);
            HiddenColumns.Add(x => x.Dimensions.Unit.Description);
            HiddenColumns.Add(x => x.Available);
            HiddenColumns.Add(x => x.AverageValue);

            foreach (var column in StockHolding.Columns)
            {
                HiddenColumns.Add(column);
            }
        }

        protected override void Reload(Filters<StockHolding> criteria, Columns<StockHolding> columns, ref SortOrder<StockHolding> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Set before the null check, so even an empty load counts as initialized.
            initialized = true;
            if (jri != null)
            {
                // Example: the item has width 100 and a holding of the same product has width 120
                // with 5 available, so it is listed. A holding matching the item's style, unit,
                // height, width, length, quantity and weight is excluded whatever its
                // availability. Value and UnitSize are not compared.
                criteria.Add(Filter<StockHolding>.Where(x => x.Product.ID).IsEqualTo(jri.Product.ID)
                    .And(x => x.Available).IsGreaterThan(0)
                    .And(Filter<StockHolding>.Where(x => x.Style.ID).IsNotEqualTo(jri.Style.ID).Or(x => x.Dimensions.Unit.ID).IsNotEqualTo(jri.Dimensions.Unit.ID).Or(x => x.Dimensions.Height).IsNotEqualTo(jri.Dimensions.Height).Or(x => x.Dimensions.Width).IsNotEqualTo(jri.Dimensions.Width).Or(x => x.Dimensions.Length).IsNotEqualTo(jri.Dimensions.Length).Or(x => x.Dimensions.Quantity).IsNotEqualTo(jri.Dimensions.Quantity).Or(x => x.Dimensions.Weight).IsNotEqualTo(jri.Dimensions.Weight))
                    );
                if (FreeStockOnly)
                {
                    // Keeps only holdings whose job ID is Guid.Empty, meaning no job is set.
                    criteria.Add(Filter<StockHolding>.Where(x => x.Job.ID).IsEqualTo(Guid.Empty));
                }
            }
            else
            {
                // A None filter makes the load return no rows rather than every holding.
                criteria.Add(new Filter<StockHolding>().None());
            }
            // The lambda wrapper lets a null action pass through without throwing when the load
            // completes.
            base.Reload(criteria, columns, ref sort, token, (o, e) => action?.Invoke(o, e));
        }
    }
}
