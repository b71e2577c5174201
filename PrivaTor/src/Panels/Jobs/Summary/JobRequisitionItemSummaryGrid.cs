/*
 * Summary grid of job requisition items that colours cells by due date and by how well each item's
 * quantity is covered. The constructor hides the raw quantity fields from the normal columns and
 * re-adds them as formatted action columns, keeping references so the nested UI component can pick
 * each one out for tinting and ConfigureColumnGroups can group them under Stock, Treatment and
 * Allocated headers. Due-date colours depend on DueDateWarning and DueDateAlert, day counts that
 * callers set.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using Selnoto.Classes;

namespace PrivaTor.Panels.Jobs.Summary
{
    public class JobRequisitionItemSummaryGrid : DynamicDataGrid<JobRequisitionItem>, ISpecificGrid
    {
        /// <summary>
        /// Days ahead of today within which a due date shows light yellow; it is tested after the
        /// warning window, so yellow appears only when this exceeds DueDateWarning.
        /// </summary>
        public int DueDateAlert { get; set; }
        
        /// <summary>
        /// Days ahead of today within which a due date that is not yet past shows orange.
        /// </summary>
        public int DueDateWarning { get; set; }

        /// <summary>
        /// Held so GetCellBackground can match these columns by reference and the grouping can name
        /// them.
        /// </summary>
        private DynamicActionColumn InStockColumn;
        private DynamicActionColumn OnOrderColumn;
        private DynamicActionColumn TreatmentRequiredColumn;
        private DynamicActionColumn TreatmentOnOrderColumn;
        private DynamicActionColumn AllocatedColumn;
        private DynamicActionColumn IssuedColumn;

        public JobRequisitionItemSummaryGrid()
        {
            // Hidden so these quantities show only as the action columns added below.
            HiddenColumns.Add(x => x.Qty);
            HiddenColumns.Add(x => x.InStock);
            HiddenColumns.Add(x => x.OnOrder);
            HiddenColumns.Add(x => x.TreatmentOnOrder);
            HiddenColumns.Add(x => x.TreatmentRequired);
            HiddenColumns.Add(x => x.Allocated);
            HiddenColumns.Add(x => x.Issued);

            // The Qty footer sums Qty over the rows passed to the summary, shown to two decimals.
            AddDoubleColumn<JobRequisitionItem>(x => x.Qty, "Qty.").GetSummary =
                () => new DynamicGridCustomSummary(
                    rows => rows.Sum(x => x.Get<JobRequisitionItem, double>(x => x.Qty)), "F2");

            InStockColumn = AddDoubleColumn<JobRequisitionItem>(x => x.InStock, "Stk.");
            OnOrderColumn = AddDoubleColumn<JobRequisitionItem>(x => x.OnOrder, "Ord.");
            TreatmentRequiredColumn = AddDoubleColumn<JobRequisitionItem>(x => x.TreatmentRequired, "Req.");
            // Two columns share the header Ord. and two share Stk.; the group headers from
            // ConfigureColumnGroups tell them apart.
            TreatmentOnOrderColumn = AddDoubleColumn<JobRequisitionItem>(x => x.TreatmentOnOrder, "Ord.");
            AllocatedColumn = AddDoubleColumn<JobRequisitionItem>(x => x.Allocated, "Stk.");
            IssuedColumn = AddDoubleColumn<JobRequisitionItem>(x => x.Issued, "Iss.");

            ColumnsTag = "JobRequisitionReview";
        }

        /// <summary>
        /// Builds a 50-wide, two-decimal text column for the property, registers it as an action
        /// column and returns it so the caller can keep the reference.
        /// </summary>
        private DynamicActionColumn AddDoubleColumn<T>(Expression<Func<T, object>> property, string header)
        {
            var result = new DynamicTextColumn<T>(property) { Format = "F2", HeaderText = header, Width = 50 };
            ActionColumns.Add(result);
            return result;
        }
                

        /// <summary>
        /// Swaps in the nested component so cell backgrounds follow the rules in GetCellBackground.
        /// </summary>
        protected override IDynamicGridUIComponent<JobRequisitionItem> CreateUIComponent()
        {
            return new UIComponent(this);
        }

        private class UIComponent : DynamicGridGridUIComponent<JobRequisitionItem>
        {
            private JobRequisitionItemSummaryGrid Grid;
            public UIComponent(JobRequisitionItemSummaryGrid grid) : base()
            {
                Grid = grid;
                this.Parent = grid;
            }

            /// <summary>
            /// The due column gets a date colour and the stock and treatment columns fixed tints;
            /// every other cell, including a due cell with no date, is coloured by quantity
            /// coverage.
            /// </summary>
            protected override Brush GetCellBackground(CoreRow row, DynamicColumnBase column)
            {
                if (column is DynamicGridColumn dgc)
                {
                    if (dgc.ColumnName.Equals(
                            CoreUtils.GetFullPropertyName<JobRequisitionItem, DateTime>(x => x.Requisition.DueDate))
                       )
                    {
                        DateTime duedate = row.Get<JobRequisitionItem, DateTime>(x => x.Requisition.DueDate);
                        // An empty due date skips date colouring and falls through to the coverage
                        // colours below.
                        if (!CoreUtils.IsEmpty(duedate))
                        {
                            // Example with DueDateWarning 3 and DueDateAlert 7: a date before
                            // today is light salmon, today up to three days ahead orange, four to
                            // seven days light yellow, later light green.
                            var brush = new SolidColorBrush(
                                DateTime.Today > duedate.Date
                                    ? Colors.LightSalmon
                                    : DateTime.Today.AddDays(Grid.DueDateWarning) >= duedate.Date
                                        ? Colors.Orange
                                        : DateTime.Today.AddDays(Grid.DueDateAlert) >= duedate.Date
                                            ? Colors.LightYellow
                                            : Colors.LightGreen);
                            brush.Opacity = 0.5;
                            return brush;
                           
                        }
                    }
                } else if (column is DynamicActionColumn dac)
                {
                    // Stock columns are light blue and treatment columns plum whatever the row
                    // holds; the allocated and issued columns fall through to coverage.
                    if (dac == Grid.InStockColumn || dac == Grid.OnOrderColumn)
                    {
                        return Colors.LightBlue.ToBrush(0.5);
                    }
                    if (dac == Grid.TreatmentRequiredColumn || dac == Grid.TreatmentOnOrderColumn)
                    {
                        return Colors.Plum.ToBrush(0.5);
                    }
                }

                // Coverage is checked from best to worst: for example qty 10, issued 4, allocated
                // 3, in stock 8 gives orange, since 4+3 is under 10 but 4+8 reaches it.
                var qty = row.Get<JobRequisitionItem, double>(x => x.Qty);
                var issued = row.Get<JobRequisitionItem, double>(x => x.Issued);
                // A zero qty with a non-negative issued amount counts as fully issued.
                if (issued >= qty)
                {
                    return Colors.Silver.ToBrush(.5);
                }
                var allocated = row.Get<JobRequisitionItem, double>(x => x.Allocated);
                if (issued + allocated >= qty)
                {
                    return Colors.LightGreen.ToBrush(.5);
                }
                var instock = row.Get<JobRequisitionItem, double>(x => x.InStock);
                if (issued + instock >= qty)
                {
                    return Colors.Orange.ToBrush(.5);
                }
                // Neither allocation nor stock is enough to cover the remaining quantity.
                return Colors.LightSalmon.ToBrush(.5);
            }
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Clearing after the base call drops whatever options it set, leaving only row
            // filtering, column selection and the record count.
            options.Clear();
            options.FilterRows = true;
            options.SelectColumns = true;
            options.RecordCount = true;
        }

        /// <summary>
        /// Default columns; the due column here is the one GetCellBackground matches by its full
        /// property name.
        /// </summary>
        public override DynamicGridColumns GenerateColumns()
        {
            var columns = new DynamicGridColumns();
            columns.Add<JobRequisitionItem>(x => x.Requisition.DueDate, 80, "Due", alignment: Alignment.Centre);
            columns.Add<JobRequisitionItem>(x => x.Requisition.Job.JobNumber, 70, "Job", alignment: Alignment.Centre);
            columns.Add<JobRequisitionItem>(x => x.Requisition.Number, 50, "Requi", alignment: Alignment.Centre);
            columns.Add<JobRequisitionItem>(x => x.Product.Code, 100, "Product Code", alignment: Alignment.Left);
            columns.Add<JobRequisitionItem>(x => x.Product.Name, 0, "Product Name", alignment: Alignment.Left);
            columns.Add<JobRequisitionItem>(x => x.Style.Code, 100, "Style", alignment: Alignment.Left);
            columns.Add<JobRequisitionItem>(x => x.Dimensions.UnitSize, 70, "Size", alignment: Alignment.Left);

            return columns;
        }

        /// <summary>
        /// Pairs the six action columns under group headers, relying on the constructor having
        /// created them.
        /// </summary>
        protected override void ConfigureColumnGroups()
        {
            GetColumnGrouping()
                .AddGroup("Stock", InStockColumn, OnOrderColumn)
                .AddGroup("Treatment", TreatmentRequiredColumn, TreatmentOnOrderColumn)
                .AddGroup("Allocated", AllocatedColumn, IssuedColumn);
        }


    }
}
