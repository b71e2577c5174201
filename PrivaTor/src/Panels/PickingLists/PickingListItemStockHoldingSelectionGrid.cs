/*
 * Lists stock holdings of the Product property for selection, showing location, job, style, units
 * and size. Init hides value and dimension fields, and DoReconfigure leaves column selection as
 * the only option. Reload restricts every load to the current product before the base class
 * queries.
 */
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using System;
using System.Linq;
using System.Threading;

namespace PrivaTor.Panels.PickingLists
{
    public class PickingListItemStockHoldingSelectionGrid : DynamicDataGrid<StockHolding>, ISpecificGrid
    {
        public Product Product { get; set; }

        protected override void Init()
        {
            base.Init();
            // Value, the raw dimension figures and the unit's settings are hidden; UnitSize is
            // hidden here yet is also listed as the Size column in GenerateColumns.
            HiddenColumns.Add(x => x.AverageValue);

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

            ColumnsTag = nameof(PickingListItemStockHoldingSelectionGrid);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.Clear();
            // Clearing first removes any option the base enabled, and only column selection is
            // turned back on.
            options.SelectColumns = true;
        }

        public override DynamicGridColumns GenerateColumns()
        {
            // Default layout of five columns, with Units shown to two decimals and right-aligned.
            // Location, Style and Size are given width 0, while Job No. and Units have fixed
            // widths.
            var result = new DynamicGridColumns();

            result.Add<StockHolding>(
                x => x.Location.Description, 
                0, "Location", "", Alignment.MiddleLeft);
            result.Add<StockHolding>(
                x => x.Job.JobNumber, 
                120, "Job No.", "", Alignment.MiddleLeft);
            result.Add<StockHolding>(
                x => x.Style.Description, 
                0, "Style", "", Alignment.MiddleLeft);
            result.Add<StockHolding>(
                x => x.Units, 
                70, "Units", "F2", Alignment.MiddleRight);
            result.Add<StockHolding>(
                x => x.Dimensions.UnitSize, 
                0, "Size", "", Alignment.MiddleLeft);

            return result;
        }

        protected override void Reload(Filters<StockHolding> criteria, Columns<StockHolding> columns, ref SortOrder<StockHolding> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Matches the product's ID, or adds a None filter when Product is null, and then runs
            // the base Reload with the extended criteria.
            if(Product != null)
            {
                criteria.Add(Filter<StockHolding>.Where(x => x.Product.ID).IsEqualTo(Product.ID));
            }
            else
            {
                criteria.Add(new Filter<StockHolding>().None());
            }
   
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
