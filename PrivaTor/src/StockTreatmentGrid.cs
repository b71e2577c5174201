/*
 * Shows the stock holdings at one location with quantity, product, size and job columns, plus an
 * image column on the right that marks selected holdings. Selection is kept in the grid as a list
 * of holding IDs, not on the rows, and is read through Selected. Location must be set before the
 * grid reloads, because every load filters on it.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using Selnoto.Classes;
using System.Threading;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;
using ObmeLor.DynamicGrid;
using System.Collections.Generic;
using System.Linq;

namespace PrivaTor
{
    public class StockTreatmentGrid : DynamicDataGrid<StockHolding>
    {
        /// <summary>
        /// Holds the IDs of ticked holdings, in the order they were ticked.
        /// </summary>
        private readonly List<Guid> _selected = new List<Guid>();

        private ImageSource tick = ObmeLor.WPF.Lucide.check_circle;

        public StockTreatmentGrid()
        {
            ActionColumns.Add(new DynamicImageColumn(SelectedImage, SelectedAction)
            {
                Position = DynamicActionColumnPosition.Right
            });
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Clearing after the base call removes every option the base set, so the grid offers
            // no add, edit or delete actions.
            options.Clear();
        }

        public Guid Location { get; set; }
        public IEnumerable<Guid> Selected => _selected;

        protected override DynamicGridColumns LoadColumns()
        {
            DynamicGridColumns result = new DynamicGridColumns();
            result.Add<StockHolding>(x => x.Units, 50, "Qty", "F0", Alignment.MiddleCenter);
            result.Add<StockHolding>(x => x.Product.Code, 120, "Code", "", Alignment.MiddleLeft);
            result.Add<StockHolding>(x => x.Product.Name, 0, "Name", "", Alignment.MiddleLeft);
            result.Add<StockHolding>(x => x.Dimensions.UnitSize, 100, "Size", "", Alignment.MiddleCenter);
            result.Add<StockHolding>(x => x.Job.JobNumber, 70, "Job #", "", Alignment.MiddleCenter);
            return result;
        }

        private ImageSource SelectedImage(CoreRow arg)
        {
            // A null row stands for the column header, which always shows the tick.
            if (arg == null)
            {
                return tick;
            }
            else
            {
                return _selected.Contains(arg.Get<StockHolding, Guid>(x => x.ID)) ? tick : null;
            }
        }

        private bool SelectedAction(CoreRow arg)
        {
            if (arg == null)
            {
                // Clicking the header clears the selection when anything is selected, and
                // otherwise selects every holding ID currently in Data. Example: with 2 of 5
                // holdings ticked, one click clears both, and a second click ticks all 5.
                if (_selected.Any())
                    _selected.Clear();
                else
                    _selected.AddRange(Data.ExtractValues<StockHolding, Guid>(x => x.ID));
            }
            else
            {
                // Clicking a row toggles its ID. An ID already in the list is removed, so no ID is
                // ever added twice.
                var id = arg.Get<StockHolding, Guid>(x => x.ID);
                if (_selected.Contains(id))
                    _selected.Remove(id);
                else
                    _selected.Add(id);
            }

            return true;
        }

        protected override void Reload(Filters<StockHolding> criteria, Columns<StockHolding> columns, ref SortOrder<StockHolding> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The location filter is added to whatever criteria the base grid passes in before the
            // base reload runs.
            criteria.Add(Filter<StockHolding>.Where(x => x.Location.ID).IsEqualTo(Location));
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
