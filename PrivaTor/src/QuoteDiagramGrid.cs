/*
 * Shows the QuoteDiagram records of one quote in a dynamic grid with a record count and column
 * selection. Setting QuoteID refreshes the grid, Reload narrows results to that quote, and new
 * items are linked to it.
 */
using Selnoto.Classes;
using ObmeLor.DynamicGrid;
using System;
using System.Threading;
using ObmeLor.Core;

namespace PrivaTor
{
    internal class QuoteDiagramGrid : DynamicDataGrid<QuoteDiagram>
    {
        private Guid _quoteid;

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
        }

        public Guid QuoteID
        {
            get => _quoteid;
            set
            {
                _quoteid = value;
                Refresh(false, true);
            }
        }

        protected override void Reload(Filters<QuoteDiagram> criteria, Columns<QuoteDiagram> columns, ref SortOrder<QuoteDiagram> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // When QuoteID is Guid.Empty, a None filter is added instead of an ID match; otherwise
            // only diagrams whose Quote.ID equals QuoteID pass.
            criteria.Add(_quoteid == Guid.Empty
                ? new Filter<QuoteDiagram>().None()
                : Filter<QuoteDiagram>.Where(x => x.Quote.ID).IsEqualTo(_quoteid));

            base.Reload(criteria, columns, ref sort, token, action);
        }

        public override QuoteDiagram CreateItem()
        {
            var result = base.CreateItem();
            // New diagrams take the current QuoteID, so they fall within the Reload filter.
            result.Quote.ID = _quoteid;
            return result;
        }
    }
}
