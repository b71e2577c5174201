/*
 * Lists supplier products for one job: those attached to the job itself, plus those in discount
 * groups that have a discount record for the job. Reload first queries the job's SupplierDiscount
 * records into _discounts, then filters rows by job ID or by those group IDs. The "Job Cost"
 * column reads that cache through CalculatePrice, so a group discount can replace a row's trade
 * price or discount. Trade price and discount are hidden, and are stripped from both the displayed
 * and the selectable columns. Rows without a job ID cannot be edited or deleted, and cell colours
 * separate them from the job's own rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.Clients;

namespace PrivaTor
{
    public class JobSupplierProductGrid : DynamicDataGrid<SupplierProduct>, ISpecificGrid
    {

        /// <summary>
        /// The job whose products are listed; a null job or empty ID loads no rows and blocks
        /// creating items.
        /// </summary>
        public Job Job { get; set; }
        
        /// <summary>
        /// Filled by Reload and read by CalculatePrice; while still null, CalculatePrice falls back
        /// to each row's own values.
        /// </summary>
        private SupplierDiscount[] _discounts;
        
        protected override void Init()
        {
            // Keeps TradePrice and Discount out of the columns a user can choose, matching
            // ConfigureColumns below.
            GetAvailableColumns += (args) => StripPricingColumns(args.Columns);
            base.Init();

            ColumnsTag = "JobSupplierProducts";

            ActionColumns.Add(new DynamicImageManagerColumn<SupplierProduct>(this, x => x.Product.Image, true)
            {
                Position = DynamicActionColumnPosition.Left
            });
            // Computed per row by CalculateCostPrice, which needs the hidden columns added below
            // to be loaded.
            ActionColumns.Add(new DynamicTextColumn(CalculateCostPrice)
            {
                Width = 70,
                HeaderText = "Job Cost",
                Format = "C2"
            });
            // Hidden columns are still loaded into each row, so CalculatePrice, the cell colouring
            // and the edit and delete checks can read them with row.Get.
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.DiscountGroup.ID);
            HiddenColumns.Add(x => x.DiscountGroup.Type);
            HiddenColumns.Add(x => x.TradePrice);
            HiddenColumns.Add(x => x.Discount);
            HiddenColumns.Add(x => x.CostPrice);

        }

        /// <summary>
        /// Returns the row's own column value unless all of these hold: the row has no job, it has
        /// a discount group, the cache holds a discount for that group and this job, and the
        /// group's type equals groupType. Only then is the discount's Value returned. Example: a
        /// row with no job, a Trade-type group G and TradePrice 50, with a cached discount for G of
        /// Value 42, gives 42 for the Trade call; the Discount call returns the row's own Discount
        /// because the types differ.
        /// </summary>
        private double CalculatePrice(CoreRow row, SupplierDiscountGroupType groupType, Expression<Func<SupplierProduct, double>> column)
        {
            if (row == null) return 0;
            var groupid = row.Get<SupplierProduct, Guid>(x => x.DiscountGroup.ID, true);
            var type = row.Get<SupplierProduct, SupplierDiscountGroupType>(x => x.DiscountGroup.Type, true);
            var jobid = row.Get<SupplierProduct, Guid>(x => x.Job.ID, true);
            
            var value = row.Get(column, true);

            // A null Job maps to FullGuid, the same ID Reload queried with, so the lookup only
            // matches records loaded for this grid.
            var group = _discounts?.FirstOrDefault(x => x.Group.ID == groupid
                                                        && x.Job.ID == (Job?.ID ?? CoreUtils.FullGuid));

            // A row with its own job ID is job-specific and always keeps its own prices.
            if (jobid != Guid.Empty || groupid == Guid.Empty || group == null || type != groupType) return value;
            
            return group.Value;
            
        }

        private object CalculateCostPrice(CoreRow row)
        {
            var tradePrice = CalculatePrice(row, SupplierDiscountGroupType.Trade, c => c.TradePrice);
            var discount = CalculatePrice(row, SupplierDiscountGroupType.Discount, c => c.Discount);

            // Both factors come from CalculatePrice. Example: trade price 42 and discount 10 give
            // 42 * (90 / 100) = 37.8.
            return tradePrice * ((100 - discount) / 100);
        }
        
        /// <summary>
        /// For text action columns such as Job Cost, rows without a job are salmon and job rows are
        /// green. Other cells use gainsboro for rows without a job and green for job rows.
        /// </summary>
        private class UIComponent : DynamicGridGridUIComponent<SupplierProduct>
        {
            protected override Brush GetCellBackground(CoreRow row, DynamicColumnBase column)
            {
                if (column is DynamicTextColumn)
                {
                    if (row.Get<SupplierProduct, Guid>(x => x.Job.ID, true) == Guid.Empty)
                    {
                        return new SolidColorBrush(Colors.LightSalmon) {Opacity = 0.5};
                    }

                    return new SolidColorBrush(Colors.LightGreen) {Opacity = 0.5};
                }
                else if (row.Get<SupplierProduct, Guid>(x => x.Job.ID, true) == Guid.Empty)
                {
                    return new SolidColorBrush(Colors.Gainsboro) { Opacity = 0.5 };
                }
                else
                    return new SolidColorBrush(Colors.LightGreen) { Opacity = 0.5 };
            }
        }

        private UIComponent _uicomponent;

        /// <summary>
        /// Created once and reused on later calls.
        /// </summary>
        protected override IDynamicGridUIComponent CreateUIComponent() => _uicomponent ??= new UIComponent {Parent = this};

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.SelectColumns = true;
            options.FilterRows = true;
            options.RecordCount = true;
        }

        public override DynamicGridColumns GenerateColumns()
        {
            var result = new DynamicGridColumns<SupplierProduct>();
            result.Add(x => x.Supplier.Code, 150);
            result.Add(x => x.Product.Code, 200);
            result.Add(x => x.Product.Name, 0);
            result.Add(x => x.Style.Code, 150);
            result.Add(x => x.Dimensions.UnitSize, 100, "", "", Alignment.Right);
            result.Add(x => x.DiscountGroup.Code, 100, "Group", "", Alignment.Right);
            result.Add(x => x.CostPrice, 80, "Std Cost", "C2", Alignment.Right);
            return result;
        }

        /// <summary>
        /// The discount query runs before the base reload, so _discounts is current when rows are
        /// shown. If the job is null or has an empty ID, a None filter loads no rows.
        /// </summary>
        protected override void Reload(Filters<SupplierProduct> criteria, Columns<SupplierProduct> columns, ref SortOrder<SupplierProduct> sort, CancellationToken token,
            Action<CoreTable, Exception> action)
        {
            _discounts = Client.Query(
                                FilterBuilder.IsEqualTo(Filter<SupplierDiscount>.Where(x => x.Job.ID), Job?.ID ?? CoreUtils.FullGuid),
                                Columns.Required<SupplierDiscount>(), null
                                )
                               .ToArray<SupplierDiscount>();

            var groupList = _discounts.Select(x => x.Group.ID).ToArray();
            
            // Rows match when their job ID equals the job's, or when their discount group ID is in
            // groupList.
            criteria.Add(Job != null && Job.ID != Guid.Empty ? 
                             FilterBuilder.InList(
                                 FilterBuilder.IsEqualTo(Filter<SupplierProduct>.Where(x => x.Job.ID), Job.ID)
                                              .Or(x => x.DiscountGroup.ID), groupList) 
                             : new Filter<SupplierProduct>().None());            
            base.Reload(criteria, columns, ref sort, token, action);
        }

        /// <summary>
        /// New items need a job with a non-empty ID, because CreateItem stamps that ID onto the
        /// product.
        /// </summary>
        protected override bool CanCreateItems() => base.CanCreateItems() && (Job?.ID ?? Guid.Empty) != Guid.Empty;
        /// <summary>
        /// Deletion is allowed only when every selected row has its own job ID; group rows come
        /// from outside the job.
        /// </summary>
        protected override bool CanDeleteItems(params CoreRow[] rows) => base.CanDeleteItems(rows) && rows.All(r => r.Get<SupplierProduct, Guid>(x => x.Job.ID, true) != Guid.Empty);

        protected override void DoEdit()
        {
            // Editing is silently skipped if any selected row lacks a job ID.
            if (SelectedRows.Any(r => r.Get<SupplierProduct, Guid>(x => x.Job.ID, true) == Guid.Empty)) return;
            base.DoEdit();
        }

        public override SupplierProduct CreateItem()
        {
            var result = base.CreateItem();
            // With no job the ID stays empty, and Synchronise is given a blank Job.
            result.Job.ID = Job?.ID ?? Guid.Empty;
            result.Job.Synchronise(Job ?? new Job());
            return result;
        }

        /// <summary>
        /// Builds a model restricted to the IDs of the rows in the selection.
        /// </summary>
        public DataModel DataModel(Selection selection)
        {
            var records = ExtractValues(x => x.ID, selection).ToArray();
            return new BaseDataModel<SupplierProduct>(FilterBuilder.InList(Filter<SupplierProduct>.Where(x => x.ID), records));
        }

        protected override void ConfigureColumns(DynamicGridColumns columns)
        {
            base.ConfigureColumns(columns);
            StripPricingColumns(columns);
        }
        
        /// <summary>
        /// Removes columns by exact ColumnName match; a name that is not present is ignored.
        /// </summary>
        private void StripPricingColumns(List<DynamicGridColumn> columns)
        {
            void RemoveColumn(string columnName)
            {
                var column = columns.FirstOrDefault(x => x.ColumnName.Equals(columnName));
                if (column != null)
                    columns.Remove(column);
            }

            RemoveColumn("TradePrice");
            RemoveColumn("Discount");
        }

        protected override void DoReconfigureEditors(DynamicEditorGrid grid, SupplierProduct[] items)
        {
            base.DoReconfigureEditors(grid, items);

            // Trade price stays editable only when every item has no group or a Discount-type
            // group. In CalculatePrice, a Trade-type group's value replaces the trade price.
            var tradeEditor = grid.FindEditor("TradePrice");
            if (tradeEditor != null)
            {
                tradeEditor.IsEnabled =
                    items.All(x => x.DiscountGroup.ID == Guid.Empty || x.DiscountGroup.Type == SupplierDiscountGroupType.Discount);
            }

            var discountEditor = grid.FindEditor("Discount");
            if (discountEditor != null)
            {
                // The discount editor follows the reverse rule: it is enabled for no group or a
                // Trade-type group.
                discountEditor.IsEnabled = items.All(x =>
                    x.DiscountGroup.ID == Guid.Empty || x.DiscountGroup.Type == SupplierDiscountGroupType.Trade);
            }
        }
    }
}
