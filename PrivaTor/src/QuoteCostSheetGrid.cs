/*
 * Shows the cost sheets attached to one quote and lets the user add more from the active cost
 * sheets. Master holds the quote, and MasterDetailFilter turns it into a filter that Reload adds
 * to every load, so rows of other quotes never appear. CanCreateItems and CreateItem use the same
 * Master, so new rows can only be made once the quote has a non-empty ID, and each new row is
 * stamped with that ID.
 */
using System.Threading;
using System;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using System.Linq;

namespace PrivaTor
{
    public class QuoteCostSheetGrid : DynamicDataGrid<QuoteCostSheet>, IMasterDetailControl<Quote, QuoteCostSheet>
    {
        public new Quote? Master { get; set; }
        /// <summary>
        /// With no quote, or a quote whose ID is still empty, the filter matches nothing, so the
        /// grid loads no rows rather than the cost sheets of every quote.
        /// </summary>
        public new Filter<QuoteCostSheet> MasterDetailFilter => Master != null && Master.ID != Guid.Empty ? new Filter<QuoteCostSheet>(x => x.Quote.ID).IsEqualTo(Master.ID) : new Filter<QuoteCostSheet>().None();
        public QuoteCostSheetGrid()
        {
            HiddenColumns.Add(x => x.CostSheet.ID);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
        }

        public override DynamicGridColumns GenerateColumns()
        {
            DynamicGridColumns columns = new DynamicGridColumns();
            columns.Add<QuoteCostSheet>(x => x.Description, 0, "Description", "", Alignment.MiddleLeft);
            return columns;
        }
        protected override void Reload(Filters<QuoteCostSheet> criteria, Columns<QuoteCostSheet> columns, ref SortOrder<QuoteCostSheet> sort, CancellationToken token, Action<CoreTable, Exception?> action)
        {
            // The master filter is added to the criteria the grid already built, so it narrows
            // them rather than replacing them.
            criteria.Add(MasterDetailFilter);

            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override bool CanCreateItems()
        {
            if (base.CanCreateItems())
                return (Master?.ID ?? Guid.Empty) != Guid.Empty;
            return false;
        }

        public override QuoteCostSheet CreateItem()
        {
            var cs = base.CreateItem();
            // Links the new row to the master quote by ID, then copies the master's other fields
            // into that link; with no master, an empty Quote is used.
            cs.Quote.ID = Master?.ID ?? Guid.Empty;
            cs.Quote.Synchronise(Master ?? new Quote());
            return cs;
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            CreateItems(() =>
            {
                var selector = new MultiSelectDialog<CostSheet>(
                    new Filter<CostSheet>(x => x.Active).IsEqualTo(true),
                    Columns.None<CostSheet>()
                        .Add<Guid>(x => x.ID)
                        .Add<string>(x => x.Code)
                        .Add<string>(x => x.Description)
                        .Add<Guid>(x => x.Form.ID)
                        .Add<string>(x => x.Form.Code)
                        .Add<string>(x => x.Form.Description)
                        .Add<Guid>(x => x.TaxCode.ID)
                        .Add<string>(x => x.TaxCode.Code)
                        .Add<string>(x => x.TaxCode.Description)
                        .Add<double>(x => x.TaxCode.Rate)
                        .Add<double>(x => x.Price)
                );
                if (selector.ShowDialog())
                {
                    // Only the first selected cost sheet becomes a row, and it supplies the fields
                    // the dialog loaded above.
                    var obj = selector.Items().FirstOrDefault() ?? new CostSheet();

                    var item = CreateItem();
                    item.CostSheet.CopyFrom(obj);
                    item.TaxCode.CopyFrom(obj.TaxCode);
                    item.Price = obj.Price;
                    item.Description = obj.Description;

                    return new[] { item };
                }
                // Cancelling the dialog yields no items, so nothing is created.
                return new QuoteCostSheet[0];
            });
        }
    }
}
