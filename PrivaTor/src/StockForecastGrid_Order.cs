/*
 * Grid UI component that colours forecast cells: tagged text columns get backgrounds showing
 * whether usage, minimum stock, general stock, job stock and balance are covered, and usage and
 * minimum-stock text is hidden on rows not backed by a product instance. When the AllStock
 * property is on, non-text columns of rows without a matching supplier product for the selected
 * suppliers are shaded silver.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using Selnoto.Classes;

using Fluent;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace PrivaTor;

public partial class StockForecastGrid
{
    class UIComponent : DynamicGridGridUIComponent<StockForecastItem>
    {
        /// <summary>
        /// Gives access to the grid's supplier data, properties and row loading.
        /// </summary>
        private StockForecastGrid Grid;
        
        public UIComponent(StockForecastGrid grid)
        {
            Grid = grid;
            Parent = grid;
        }

        /// <summary>
        /// Check if we need to display this row if 'AllStock' is false.
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        public bool CheckSuppliers(CoreRow row)
        {
            // Before supplier products are loaded, no row passes, so with AllStock on every
            // non-text cell is shaded.
            if (Grid._supplierProducts is null)
            {
                return false;
            }
            
            var item = row.ToObject<StockForecastItem>();

            // A row matches when any supplier product has the same product and style and a
            // supplier in SupplierIDs; dimensions are not compared.
            return Grid._supplierProducts.Any(r => Equals(r.Product.ID, item.Product.ID) && Equals(r.Style.ID, item.Style.ID) && Grid.SupplierIDs.Contains(r.Supplier.ID));
        }

        protected override Brush? GetCellForeground(CoreRow row, DynamicColumnBase column)
        {
            if (column is DynamicTextColumn &&
                column.Tag is ColumnTag tag &&
                tag is ColumnTag.UsageDays or ColumnTag.Usage or ColumnTag.MinimumStockRequired )
            {                
                // A transparent foreground hides usage and minimum-stock values on rows that
                // LoadItem reports are not product instances.
                if(!Grid.LoadItem(row).IsProductInstance)
                {
                    return Colors.Transparent.ToBrush();
                }
            }
            
            return base.GetCellForeground(row, column);
        }

        protected override Brush? GetCellBackground(CoreRow row, DynamicColumnBase column)
        {
            if (column is DynamicTextColumn tc)
            {
                // For example, usage 10 and stock factor 1.5 need 15; a calculated minimum of 12
                // is red. With job BOM 20, job stock 5 and job orders 10, the 5 still short makes
                // the job columns red.
                var item = Grid.LoadItem(row);
                // Color usage properties green if the minimum stock covers the expected usage
                // (otherwise, it's marked red)
                var usageColor = item.UsageDays > 0 ? CoreUtils.IsEffectivelyLessThan(item.CalculatedMinimumStock, item.Usage * item.StockFactor) ? Colors.LightSalmon.ToBrush(0.5) : Colors.LightGreen.ToBrush(0.5) : Colors.Gainsboro.ToBrush(0.5);

                // Color min stock orchid if it is a custom stock level
                var minColor = item.CustomMinStock ? Colors.Orchid.ToBrush(0.5) : usageColor;

                // Color general stock red if holdings and orders are below the minimum stock
                var genColor = CoreUtils.IsEffectivelyLessThan(item.GenStock + item.GenPO, item.CalculatedMinimumStock) ? Colors.LightSalmon.ToBrush(0.5) : Colors.LightBlue.ToBrush(0.5);
                
                // Color job stock red if we need stock on hand/ on order, or green otherwise.
                var jobColor = CoreUtils.IsEffectivelyEqual(Math.Max(0.0, item.JobBOM - (item.JobStock + item.JobPO)), 0) ? Colors.LightGreen.ToBrush(0.5) : Colors.LightSalmon.ToBrush(0.5);

                // The balance column reflects the optimised quantity when the Optimise property is
                // on, otherwise the required quantity.
                var s = (Grid.Properties?.Optimise ?? false) ? item.Optimised : item.Required;
                
                // A zero balance keeps the default background; any other value is marked red.
                var balColor = CoreUtils.IsEffectivelyEqual(s, 0) ? null : Colors.LightSalmon.ToBrush(0.5);
                
                
                // Text columns without a ColumnTag get no colour and fall through to null.
                if (tc.Tag is ColumnTag tag)
                {
                    return tag switch
                    {
                        ColumnTag.UsageDays => usageColor,
                        ColumnTag.Usage => usageColor,
                        ColumnTag.MinimumStockRequired => minColor,
                        ColumnTag.GeneralStockHoldings => genColor,
                        ColumnTag.GeneralPurchaseOrders => genColor,
                        ColumnTag.JobStockRequired => jobColor,
                        ColumnTag.JobStockHoldings => jobColor,
                        ColumnTag.JobPurchaseOrders => jobColor,
                        ColumnTag.BalanceRequired => balColor,
                        _ => null
                    };
                }
            }
            else
            {
                // Non-text columns are shaded silver when AllStock is on and the row fails the
                // supplier check.
                if((Grid.Properties?.AllStock ?? false) && !CheckSuppliers(row))
                {
                    return Colors.Silver.ToBrush(0.5);
                }
            }

            return null;
        }
    }
}
