/*
 * A stock movement batch grid that can be limited to a date range. Just before each reload,
 * StartDate and EndDate are turned into TimeStamp filters and added to the criteria.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System;
using System.Linq;
using Selnoto.Classes;
using System.Threading;

namespace PrivaTor
{
    public class StockBatchGrid : DynamicDataGrid<StockMovementBatch>
    {
        public DateTime StartDate { get; set; } = DateTime.MinValue;
        public DateTime EndDate { get; set; } = DateTime.MaxValue;
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.RecordCount = true;
            options.SelectColumns = true;
            options.FilterRows = true;
        }

        protected override void Reload(Filters<StockMovementBatch> criteria, Columns<StockMovementBatch> columns, ref SortOrder<StockMovementBatch> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The MinValue and MaxValue defaults mean "no bound", so only a changed date adds a
            // filter.
            if (!DateTime.Equals(StartDate, DateTime.MinValue))
                criteria.Add(Filter<StockMovementBatch>.Where(x => x.TimeStamp).IsGreaterThanOrEqualTo(StartDate.Date));

            // The end bound is midnight after EndDate, so the whole end day is included. For
            // example, an EndDate at 14:30 filters TimeStamp up to 00:00 of the next day,
            // inclusive.
            if (!DateTime.Equals(EndDate, DateTime.MaxValue))
                criteria.Add(Filter<StockMovementBatch>.Where(x => x.TimeStamp).IsLessThanOrEqualTo(EndDate.Date.AddDays(1)));

            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
