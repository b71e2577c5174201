/*
 * Two selector grids, one listing jobs and one listing suppliers, are set up the same way. Each
 * puts its action column at the end and sets its own ColumnsTag. Each turns on row filtering after
 * the base options are applied, and shows a 120-wide identifier column followed by a Name column.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using Selnoto.Classes;

using System.Linq.Expressions;

namespace PrivaTor.Panels.StockForecast
{
    public class StockForecastJobGrid : DynamicSelectorGrid<Job>, ISpecificGrid
    {
        public StockForecastJobGrid() : base(DynamicActionColumnPosition.End)
        {
            ColumnsTag = "StockForecastJobSelector";
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            // The base options are applied first, so setting FilterRows afterwards cannot be
            // undone by the base defaults.
            base.DoReconfigure(options);
            // Row filtering lets a long job list be narrowed before picking.
            options.FilterRows = true;
        }

        public override DynamicGridColumns GenerateColumns()
        {
            var columns = new DynamicGridColumns<Job>();

            columns.Add((x) => x.JobNumber, 120, "Number", alignment: Alignment.MiddleLeft);
            columns.Add((x) => x.Name, 0, "Name", alignment: Alignment.MiddleLeft);

            return columns;
        }
    }

    public class StockForecastSupplierGrid : DynamicSelectorGrid<Supplier>, ISpecificGrid
    {
        public StockForecastSupplierGrid() : base(DynamicActionColumnPosition.End)
        {
            ColumnsTag = "StockForecastSupplierSelector";
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Row filtering lets a long supplier list be narrowed before picking.
            options.FilterRows = true;
        }

        public override DynamicGridColumns GenerateColumns()
        {
            var columns = new DynamicGridColumns<Supplier>();

            // Supplier codes are centred, unlike the left-aligned job numbers in the job grid.
            columns.Add((x) => x.Code, 120, "Code", alignment: Alignment.MiddleCenter);
            columns.Add((x) => x.Name, 0, "Name", alignment: Alignment.MiddleLeft);

            return columns;
        }
    }
}
