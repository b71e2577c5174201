/*
 * Shows kits in a data grid that by default lists only active kits. It has toolbar buttons to
 * clone one kit, view its cost sheets and switch between active-only and all kits. Init registers
 * the buttons and hidden columns, and DoReconfigure turns on counting, filtering, column selection
 * and multi-select. Reload adds the active filter unless the show-all flag, flipped by the toggle
 * button, is on.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

using ObmeLor.Clients;    
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using PRS.Shared;

using Selnoto.Classes;

namespace PrivaTor
{
    public class KitGrid : DynamicDataGrid<Kit>
    {
        protected override void Init()
        {
            base.Init();

            AddEditButton("Clone", Lucide.copy, CloneKit);
            AddButton("Show All", null, ToggleVisible);

            // The Cost Sheets button is added only when the current user may view CostSheetKit
            // records.
            if (Security.CanView<CostSheetKit>())
            {
                AddButton("Cost Sheets", Lucide.blocks, ShowCostSheets);
            }

            HiddenColumns.Add(x => x.LastUpdate);
            HiddenColumns.Add(x => x.Code);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.RecordCount = true;
            options.FilterRows = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
        }

        private bool CloneKit(Button sender, CoreRow[] rows)
        {
            // Cloning needs exactly one row, so a null or multi-row selection shows a message and
            // returns false. Otherwise the row is passed to the base Duplicate with the Code
            // selector and the KitProduct type.
            if (rows == null || rows.Length != 1)
            {
                MessageBox.Show("Please select a single kit to duplicate!");
                return false;
            }

            return Duplicate(rows.First(), x => x.Code, typeof(KitProduct));
        }
        
        private bool ShowCostSheets(Button sender, CoreRow[] rows)
        {
            if (rows == null || rows.Length != 1)
            {
                MessageBox.Show("Please select a single row!");
                return false;
            }
            var kit = rows.First().Get<Kit, Guid>(x => x.ID);

            // The dialog lists only cost sheet links whose Kit.ID matches the selected kit, and
            // false is returned whatever happens in it.
            var dialog = new MultiSelectDialog<CostSheetKit>(
                Filter<CostSheetKit>.Where(x => x.Kit.ID).IsEqualTo(kit),
                Columns.None<CostSheetKit>(),
                true);
            dialog.ShowDialog();
            
            return false;
        }

        /// <summary>
        /// Flipped by the Show All button and read in Reload. It starts false, so only active kits
        /// load at first.
        /// </summary>
        private bool bShowAll = false;

        private bool ToggleVisible(Button arg1, CoreRow[] arg2)
        {
            bShowAll = !bShowAll;
            arg1.Content = bShowAll ? "Active Only" : "Show All";
            return true;
        }

        Task<Kit[]> result;
        protected override void Reload(Filters<Kit> criteria, Columns<Kit> columns, ref SortOrder<Kit> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The active filter joins the caller's criteria before the base reload, so a toggle
            // only takes effect on the next reload.
            if (!bShowAll)
            {
                criteria.Add(Filter<Kit>.Where(x => x.Active).IsEqualTo(true));
            }
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
