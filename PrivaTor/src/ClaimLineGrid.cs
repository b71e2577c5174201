/*
 * Lays out a progress-claim grid of invoice lines, one row per scope item, with read-only scope
 * and previously billed columns followed by editable complete %, this-claim, approved and comment
 * cells. SetContext loads the lines for one group from a ClaimEditContext, which also supplies
 * each scope's previously billed baseline. Editing complete % recomputes the claim amount and
 * editing the claim amount recomputes complete %; in both cases the approved amount is carried
 * along when ApprovedFollowsClaim held before the edit. Each cell edit updates its row and calls
 * DoChanged, and the Changed override recomputes the running totals and raises OnTotalsChanged.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Syncfusion.Windows.Shared;

namespace PrivaTor
{
    public class ClaimLineGrid : DynamicItemsListGrid<InvoiceLine>
    {

        /// <summary>
        /// Null until SetContext is called; Baseline treats every line as having nothing previously
        /// billed while it is unset.
        /// </summary>
        private ClaimEditContext _context;

        public bool Variations { get; set; }
        /// <summary>
        /// Read only when an editor is built, so it affects editors created after it is set.
        /// </summary>
        public bool ReadOnly { get; set; }

        /// <summary>
        /// Raised at the end of every CalculateTotals run, after all five totals have been
        /// refreshed.
        /// </summary>
        public event EventHandler OnTotalsChanged;

        public double TotalScopeValue { get; private set; }
        public double TotalPreviouslyBilled { get; private set; }

        public double TotalThisClaim { get; private set; }

        public double TotalApproved { get; private set; }

        /// <summary>
        /// Approved minus claimed, so a positive total means more was approved than claimed.
        /// </summary>
        public double TotalDifference { get; private set; }
        
        #region Data

        /// <summary>
        /// Replaces Items with the context's lines for the chosen group, variations or not, and
        /// recomputes the totals straight away.
        /// </summary>
        public void SetContext(ClaimEditContext context, bool variations)
        {
            _context = context;
            Variations = variations;
            Items = context.LinesForGroup(variations).ToList();
            CalculateTotals();
        }

        /// <summary>
        /// Previously billed amount for the line's scope, looked up by scope ID; 0 when no context
        /// has been set.
        /// </summary>
        private double Baseline(InvoiceLine line) => _context?.Baseline(line.Scope.ID) ?? 0;

        private static double ScopeValue(InvoiceLine line) => line.Scope.ExTax;

        /// <summary>
        /// Clears the base options and turns off column selection, leaving only the action columns
        /// built in LoadColumns.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.Clear();
            options.SelectColumns = false;
        }
        
        /// <summary>
        /// Complete % edited — recompute this claim. Also updates approved amount
        /// if it currently follows the claim amount.
        /// </summary>
        private void RecalcFromPercent(InvoiceLine line)
        {
            // Evaluated before ClaimAmount is overwritten, so it reflects the line as it stood
            // before the edit.
            var followsClaim = ClaimEditContext.ApprovedFollowsClaim(line);
            // Example: a scope of 10,000 at 45% gives 4,500 to date; with 3,000 previously billed
            // the claim becomes 1,500.
            var claimToDate = ScopeValue(line) * line.PercentComplete / 100.0;
            line.ClaimAmount = claimToDate - Baseline(line);
            if (followsClaim) SetApproved(line, line.ClaimAmount);
        }

        /// <summary>
        /// This claim edited — recompute complete % (to date). Also updates
        /// approved amount if it currently follows the claim amount.
        /// </summary>
        private void RecalcFromThisClaim(InvoiceLine line)
        {
            var followsClaim = ClaimEditContext.ApprovedFollowsClaim(line);
            var scope = ScopeValue(line);
            var claimToDate = Baseline(line) + line.ClaimAmount;
            // Reverse of RecalcFromPercent: 3,000 previously billed plus a 1,500 claim on a 10,000
            // scope gives 45%. A zero scope yields 0 rather than dividing by zero, and nothing
            // caps the result at 100.
            line.PercentComplete = scope.IsEffectivelyEqual(0) ? 0 : claimToDate / scope * 100.0;
            if (followsClaim) SetApproved(line, line.ClaimAmount);
        }

        /// <summary>
        /// An approval is stored as a quantity of 1 with Amount and ExTax both set to the approved
        /// value.
        /// </summary>
        private static void SetApproved(InvoiceLine line, double approved)
        {
            line.Quantity = 1;
            line.Amount = approved;
            line.ExTax = approved;
        }

        private void CalculateTotals()
        {
            TotalScopeValue = Items.Sum(ScopeValue);
            TotalPreviouslyBilled = Items.Sum(Baseline);
            TotalThisClaim = Items.Sum(x => x.ClaimAmount);
            TotalApproved = Items.Sum(x => x.ExTax);
            TotalDifference = Items.Sum(x => x.ExTax - x.ClaimAmount);
            OnTotalsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs the base change handling first, then refreshes the totals so the OnTotalsChanged
        /// listeners see the edited values.
        /// </summary>
        protected override void Changed()
        {
            base.Changed();
            CalculateTotals();
        }

        protected override void Reload(Filters<InvoiceLine> criteria, Columns<InvoiceLine> columns, ref SortOrder<InvoiceLine> sort, 
            CancellationToken token, Action<CoreTable, Exception> action)
        {
            base.Reload(criteria, columns, ref sort, token, action);
        }
        
        /// <summary>
        /// No generated columns; every visible column is an action column added in LoadColumns.
        /// </summary>
        public override DynamicGridColumns GenerateColumns() => new DynamicGridColumns();

        protected override DynamicGridColumns LoadColumns()
        {
            // Cleared first so that loading columns again does not add a duplicate set.
            ActionColumns.Clear();
            
            // ---------------------------------------------------------------
            // Scope (read-only)
            // ---------------------------------------------------------------
            ActionColumns.Add(new DynamicTextColumn(row => row == null ? null : LoadItem(row).Scope.Number) {
                Position = DynamicActionColumnPosition.Left, HeaderText = "Number", Width = 80
            });
            ActionColumns.Add(new DynamicTextColumn(row => row == null ? null : LoadItem(row).Scope.SourceRef) {
                Position = DynamicActionColumnPosition.Left, HeaderText = "Source Ref", Width = 100
            });
            ActionColumns.Add(new DynamicTextColumn(row => row == null ? null : LoadItem(row).Scope.Description) {
                Position = DynamicActionColumnPosition.Left, HeaderText = "Description", Width = 250
            });
            ActionColumns.Add(new DynamicTextColumn(row => row == null ? null : ScopeValue(LoadItem(row))) {
                Position = DynamicActionColumnPosition.Left, Format = "C2", HeaderText = "Scope $", Width = 110
            });

            // Previous % complete — derived from PreviouslyBilled / Scope
            ActionColumns.Add(new DynamicTextColumn(row => {
                if (row == null) return null;
                var item = LoadItem(row);
                var scope = ScopeValue(item);
                // Example: 3,000 previously billed on a 10,000 scope shows 30.0; a zero scope
                // shows 0.
                return scope.IsEffectivelyEqual(0) ? 0.0 : Baseline(item) / scope * 100.0;
            }) {
                Position = DynamicActionColumnPosition.Left, Format = "N1", HeaderText = "Prev %", Width = 80
            });

            // Previously billed — $
            ActionColumns.Add(new DynamicTextColumn(row => row == null ? null : Baseline(LoadItem(row))) {
                Position = DynamicActionColumnPosition.Left, Format = "C2", HeaderText = "Prev $", Width = 110
            });

            // ---------------------------------------------------------------
            // THIS CLAIM — editable
            // ---------------------------------------------------------------
            // Complete %
            ActionColumns.Add(new DynamicTemplateColumn(row => {
                // Unlike the text columns, the template columns do not test row for null before
                // loading the item.
                var item = LoadItem(row);
                var editor = NumberEditor(item.PercentComplete, HorizontalAlignment.Center, min: 0, max: 100);
                editor.ValueChanged += (o, e) => {
                    // A cleared editor gives null, taken as 0; values above 100 are capped here as
                    // well as by the editor's maximum.
                    item.PercentComplete = Math.Min(100, (double?)e.NewValue ?? 0);
                    // Recalculates the claim amount and, when it follows the claim, the approved
                    // amount before the row is redrawn.
                    RecalcFromPercent(item);
                    UpdateRow(row, item);
                    DoChanged();
                };
                // On leaving the editor the row is updated again with the extra flag set to true.
                editor.LostFocus += (o, e) => UpdateRow(row, item, true);
                return editor;
            }) {
                HeaderText = "Complete %", Width = 90
            });

            // This claim $ (given claim, work out %)
            ActionColumns.Add(new DynamicTemplateColumn(row => {
                var item = LoadItem(row);
                var editor = NumberEditor(item.ClaimAmount, HorizontalAlignment.Right);
                editor.ValueChanged += (o, e) => {
                    // Captured before ClaimAmount changes; RecalcFromThisClaim checks again after
                    // the change, so this earlier check keeps approval following a line that
                    // followed before the edit.
                    var followsClaim = ClaimEditContext.ApprovedFollowsClaim(item);
                    item.ClaimAmount = (double?)e.NewValue ?? 0;
                    RecalcFromThisClaim(item);
                    if (followsClaim) SetApproved(item, item.ClaimAmount);
                    UpdateRow(row, item);
                    DoChanged();
                };
                editor.LostFocus += (o, e) => UpdateRow(row, item, true);
                return editor;
            }) {
                HeaderText = "This Claim $", Width = 110,
                GetSummary = () => new DynamicGridCustomSummary(rows => rows.Sum(x => LoadItem(x).ClaimAmount), "C2")
            });

            // Claimed to date — $
            ActionColumns.Add(new DynamicTextColumn(row => row == null ? null : Baseline(LoadItem(row)) + LoadItem(row).ClaimAmount) {
                // Claimed to date is previously billed plus this claim, per row and in the column
                // summary.
                Format = "C2", HeaderText = "Claimed to Date $", Width = 120,
                GetSummary = () => new DynamicGridCustomSummary(rows => rows.Sum(x => { var i = LoadItem(x); return Baseline(i) + i.ClaimAmount; }), "C2")
            });

            // ---------------------------------------------------------------
            // APPROVAL — editable, $ only
            // ---------------------------------------------------------------
            // Approved $
            ActionColumns.Add(new DynamicTemplateColumn(row => {
                var item = LoadItem(row);
                var editor = NumberEditor(item.ExTax, HorizontalAlignment.Right);
                editor.ValueChanged += (o, e) => {
                    // Editing the approved amount leaves the claim amount and complete %
                    // untouched, so the Difference column shows the gap.
                    SetApproved(item, (double?)e.NewValue ?? 0);
                    UpdateRow(row, item);
                    DoChanged();
                };
                editor.LostFocus += (o, e) => UpdateRow(row, item, true);
                return editor;
            }) {
                HeaderText = "Approved $", Width = 110,
                GetSummary = () => new DynamicGridCustomSummary(rows => rows.Sum(x => LoadItem(x).ExTax), "C2")
            });

            // Approved to date — $
            ActionColumns.Add(new DynamicTextColumn(row => row == null ? null : Baseline(LoadItem(row)) + LoadItem(row).ExTax) {
                // Approved to date is previously billed plus the approved amount, per row and in
                // the column summary.
                Format = "C2", HeaderText = "Approved to Date $", Width = 120,
                GetSummary = () => new DynamicGridCustomSummary(rows => rows.Sum(x => { var i = LoadItem(x); return Baseline(i) + i.ExTax; }), "C2")
            });

            // Difference to the claim ($)
            ActionColumns.Add(new DynamicTextColumn(row => row == null ? null : LoadItem(row).ExTax - LoadItem(row).ClaimAmount) {
                Format = "C2", HeaderText = "Difference", Width = 110,
                GetSummary = () => new DynamicGridCustomSummary(rows => rows.Sum(x => { var i = LoadItem(x); return i.ExTax - i.ClaimAmount; }), "C2")
            });
            
            // Comment
            ActionColumns.Add(new DynamicTemplateColumn(row => {
                var item = LoadItem(row);
                // The comment is written back to the line only on LostFocus, not on each
                // keystroke, and only then is DoChanged called.
                var editor = new TextBox {
                    VerticalAlignment = VerticalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Background = new SolidColorBrush(Colors.LightYellow),
                    BorderThickness = new Thickness(0),
                    Text = item.Comment,
                    IsEnabled = !ReadOnly
                };
                editor.LostFocus += (o, e) => {
                    item.Comment = editor.Text;
                    UpdateRow(row, item);
                    DoChanged();
                };
                return editor;
            }) {
                HeaderText = "Comment", Width = 180
            });
            
            // An empty set is returned because all columns are in ActionColumns.
            return new DynamicGridColumns();
        }

        /// <summary>Borderless, yellow, editable-looking cell editor.</summary>
        private DoubleTextBox NumberEditor(double value, HorizontalAlignment align, double? min = null, double? max = null)
        {
            var editor = new DoubleTextBox {
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = align,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Colors.LightYellow),
                BorderThickness = new Thickness(0),
                Value = value,
                IsEnabled = !ReadOnly
            };
            // Bounds are applied only when given; only the complete % editor passes them, as 0 to
            // 100.
            if (min.HasValue) editor.MinValue = min.Value;
            if (max.HasValue) editor.MaxValue = max.Value;
            return editor;
        }

        /// <summary>
        /// Approve everything as claimed.
        /// </summary>
        public void ApproveAll()
        {
            // Overwrites every line's approved amount with its claim amount, including amounts
            // entered by hand.
            foreach (var line in Items) SetApproved(line, line.ClaimAmount);
            // The items are changed directly rather than through the cell editors, so the grid is
            // refreshed and the totals recalculated here.
            Refresh(true, true);
            CalculateTotals();
        }
        #endregion
    }
}
