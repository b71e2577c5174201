/*
 * Lists the cost centres attached to one job scope and lets the user bring them in line with the
 * master cost centre list. Scope drives everything here: Reload limits the rows to it, new rows
 * are only allowed once it is set, and CreateItem links each new row to it. The Reset button
 * compares the grid's loaded rows with the cost centres marked as job cost centres, saving the
 * missing links and deleting unused ones.
 */
using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.Wpf.Editors;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Controls;

namespace PrivaTor
{
    public class JobScopeCostCentreGrid : DynamicDataGrid<JobScopeCostCentre>, IJobScopeGrid
    {
        
        public JobScope? Scope { get; set; }

        protected override void Init()
        {
            base.Init();
            
            // ResetGLCodes reads these values from the loaded rows: the cost centre ID for
            // matching, and Cost and Sell for the zero check.
            HiddenColumns.Add(X => X.CostCentre.ID);
            HiddenColumns.Add(X => X.Cost);
            HiddenColumns.Add(X => X.Sell);
            
            // Reset is always offered; Manage only appears for users who may view cost centres.
            AddButton("Reset", null, ResetGLCodes);
            if(Security.CanView<CostCentre>()) AddButton("Manage", null, ManageCostCentres, DynamicGridButtonPosition.Right);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.SelectColumns = true;
        }

        public override DynamicGridColumns GenerateColumns()
        {
            var output = new DynamicGridColumns<JobScopeCostCentre>();
            
            output.Add(X => X.CostCentre.Code, 120, "Code", "", Alignment.MiddleLeft);
            output.Add(X => X.CostCentre.Description, 0, "Description", "", Alignment.MiddleLeft);
            output.Add(X => X.Cost, 70, "Cost", "F2", Alignment.MiddleCenter);
            output.Add(X => X.Markup, 70, "M/Up", "F2", Alignment.MiddleCenter);
            output.Add(X => X.Sell, 70, "Sell", "F2", Alignment.MiddleCenter);
            
            return output;
        }

        protected override void Reload(Filters<JobScopeCostCentre> criteria, Columns<JobScopeCostCentre> columns, ref SortOrder<JobScopeCostCentre>? sort,
            CancellationToken token, Action<CoreTable, Exception>? action)
        {
            // With no scope or an unsaved one, Filter.None makes the grid load nothing rather than
            // the cost centres of every scope.
            if (Scope is null || Scope.ID == Guid.Empty)
                criteria.Add(Filter.None<JobScopeCostCentre>());
            else
                criteria.Add(Filter<JobScopeCostCentre>.Where(x => x.Scope.ID).IsEqualTo(Scope.ID));
            
            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override bool CanCreateItems()
        {
            // Blocks new rows until a scope is assigned, so CreateItem normally has a real scope
            // to link.
            return base.CanCreateItems() && Scope is not null;
        }

        public override JobScopeCostCentre CreateItem()
        {
            var item = base.CreateItem();
            // Synchronise copies the scope into the new item's link; the empty fallback only
            // applies if CreateItem is reached without a scope.
            item.Scope.Synchronise(Scope ?? new());
            return item;
        }

        private bool ManageCostCentres(Button button, CoreRow[] rows)
        {
            // Opens the master cost centre list modally; true is returned once the dialog closes,
            // whatever was changed in it.
            var dialog = new MasterList(typeof(CostCentre));   
            dialog.ShowDialog();
            return true;
        }

        private bool ResetGLCodes(Button button, CoreRow[] rows)
        {
            // Without a saved scope there is nothing to attach rows to, so the button reports no
            // change.
            if (Scope is null || Scope.ID == Guid.Empty)
                return false;
            // Takes the cost centre IDs from all loaded rows, not just the selected ones.
            var _current = ExtractValues(x => x.CostCentre.ID, Selection.All).ToArray();
            
            // Returns above without a saved scope, so this has a saved scope; the new rows
            // take the scope's job and scope IDs.
            var _masters = Client.Query<CostCentre>(Filter<CostCentre>.Where(x => x.IsJobCostCentre).IsEqualTo(true), Columns.None<CostCentre>().Add(x => x.ID)).Rows.Select(row => new JobScopeCostCentre()
            {
                Job = { ID = Scope!.Job.ID },
                Scope = { ID = Scope!.ID },
                CostCentre = { ID = row.Get<CostCentre, Guid>(x => x.ID, true) }
            }).ToArray();
            
            // Job cost centres not yet in the grid are saved as new links. For example, if the
            // grid holds A and B and the job cost centres are A and C, only C is saved.
            var newJobGLCodes = _masters.Where(a => _current.All(x => x != a.CostCentre.ID)).ToList();
            if (newJobGLCodes.Any()) Client.Save(newJobGLCodes, "Updated from Master CostCentre List");
            
            // In the same example, B is deleted only if both its Cost and Sell are effectively
            // zero, so rows carrying amounts are kept even when their cost centre is no longer a
            // job cost centre.
            var oldJobGLCodes = Data.ToObjects<JobScopeCostCentre>().Where(x => x.Cost.IsEffectivelyEqual(0) && x.Sell.IsEffectivelyEqual(0)).Where(x => _masters.All(m => m.CostCentre.ID != x.CostCentre.ID)).ToArray();
            if (oldJobGLCodes.Any()) Client.Delete(oldJobGLCodes, "Deleted from Master CostCentre List");
            
            // True only when something was saved or deleted.
            return newJobGLCodes.Any() || oldJobGLCodes.Any();
        }
    }
}
