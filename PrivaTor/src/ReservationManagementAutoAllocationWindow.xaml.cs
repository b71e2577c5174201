/*
 * Previews and commits an allocation of available stock holdings to the selected requisition
 * lines. On the first Preview, the lines, movements and holdings are loaded once into a context
 * under a progress dialog. Each strategy then builds a fresh plan: tiers of matching candidates
 * per line, a greedy AutoFill, and a Recompute of each row's cap. Row and line change handlers
 * re-cap or refill the plan and rerun Recompute, with the _rebalancing flag stopping their own
 * assignments from re-entering them. Proceed saves a batch, then the transfer movements for every
 * included row with a quantity, and reports full, partial and unchanged counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PRSDimensionUtils;
using PropertyChanged;
using Xceed.Wpf.Toolkit.Primitives;

namespace PrivaTor
{
    /// <summary>
    /// Preview/confirm window for auto allocating stock holdings to a selection of job requisition
    /// items. Builds an editable plan first - nothing is written to the database until the user
    /// clicks Proceed.
    ///
    /// Two strategies share one core:
    ///   * Minimise (pick rounds) - biggest pack first.
    ///   * Minimise holding - smallest pack first.
    ///
    /// Each pack row's qty can be adjusted and each line can be skipped; the plan is re-capped
    /// around the change.
    /// </summary>
    public partial class ReservationManagementAutoAllocationWindow : ObmeLor.Wpf.ThemableWindow
    {
        private enum AllocationStrategy { MinimisePick, MinimiseHolding }

        private readonly CoreRow[] _rows;
        private readonly ProductStyleLink _companyDefaultStyle;

        /// <summary>
        /// Loaded only while null, so switching strategy reuses the same loaded data without
        /// querying again.
        /// </summary>
        private AllocationContext? _ctx;
        /// <summary>
        /// Null until a strategy is previewed; UpdateTotals uses it to pick its prompt.
        /// </summary>
        private AllocationStrategy? _strategy;
        private AllocationPlan? _plan;
        /// <summary>
        /// Set while the handlers themselves assign Qty, Include or Recompute values. Without it,
        /// each of those assignments would re-enter the handlers.
        /// </summary>
        private bool _rebalancing;
        /// <summary>
        /// Holdings already given a dimension-conversion pair in the current commit. This stops a
        /// second pair for a holding that several rows draw from. It is cleared at the start of
        /// CommitPlan.
        /// </summary>
        private readonly HashSet<StockHolding> _convertedHoldings = new HashSet<StockHolding>();

        public ReservationManagementAutoAllocationWindow(CoreRow[] rows, ProductStyleLink companyDefaultStyle)
        {
            _rows = rows;
            _companyDefaultStyle = companyDefaultStyle;
            InitializeComponent();
        }

        private void PickButton_Click(object sender, RoutedEventArgs e) => Preview(AllocationStrategy.MinimisePick);

        private void HoldButton_Click(object sender, RoutedEventArgs e) => Preview(AllocationStrategy.MinimiseHolding);

        private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void ProceedButton_Click(object sender, RoutedEventArgs e)
        {
            // Proceeding before any preview closes the window without committing.
            if (_ctx is null || _plan is null)
            {
                DialogResult = false;
                return;
            }

            // The counts are assigned inside the progress callback and read once ShowModal has
            // returned.
            var (full, partial, unchanged) = (0, 0, 0);
            Progress.ShowModal("Auto Allocating", _ =>
            {
                (full, partial, unchanged) = CommitPlan(_plan);
            });
            MessageWindow.ShowMessage(
                $"Auto Allocation complete.\nFully allocated: {full}\nPartially allocated: {partial}\nUnchanged: {unchanged}",
                "Auto Allocate");
            DialogResult = true;
        }

        private void UpdateTotals()
        {
            // Covers two cases: no preview yet, or every line was skipped. Proceed stays disabled
            // in both.
            if (_plan is null || _plan.Lines.Count == 0)
            {
                Totals.Text = _strategy is null
                    ? "Pick a strategy below to preview the plan."
                    : "All selected lines are already covered - nothing to allocate.";
                ProceedButton.IsEnabled = false;
                return;
            }

            // Only included lines count toward the amount being allocated. The needed total sums
            // every plan line, including excluded ones.
            var allocating = _plan.Lines.Where(l => l.Include).Sum(l => l.Packs.Sum(p => p.Qty));
            var needed = _plan.Lines.Sum(l => l.Needed);
            // Counts included lines that receive any quantity at all, whether or not their need is
            // fully met.
            var full = _plan.Lines.Count(l => l.Include && l.Packs.Sum(p => p.Qty).IsEffectivelyGreaterThan(0));
            Totals.Text = $"Allocating {allocating:0.##} of {needed:0.##} needed across {full} requisition(s).";
            ProceedButton.IsEnabled = allocating.IsEffectivelyGreaterThan(0);
        }

        private void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_rebalancing || _plan is null || sender is not AllocationPackRow row) return;
            // Available and LineTotal changes from Recompute also notify, and they are ignored
            // here.
            if (e.PropertyName != nameof(AllocationPackRow.Qty)) return;

            _rebalancing = true;
            var others = row.Line.Packs.Where(p => !ReferenceEquals(p, row)).Sum(p => p.Qty);
            var othersOnCandidate = _plan.Rows.Where(r => ReferenceEquals(r.Candidate, row.Candidate) && !ReferenceEquals(r, row)).Sum(r => r.Qty);
            // Caps the row by both its line and its pack. Example: the line needs 10 and its other
            // packs hold 6; the candidate started at 8 with 5 used on other lines; cap = min(4, 3)
            // = 3, so typing 5 becomes 3.
            var cap = Math.Max(0, Math.Min(row.Line.Needed - others, row.Candidate.InitialRemaining - othersOnCandidate));
            if (row.Qty > cap) row.Qty = Math.Round(cap, 4);
            // Editing a quantity on a skipped line re-includes it. The resulting Include
            // notification is swallowed by the guard, so the line is not refilled.
            if (row.Qty.IsEffectivelyGreaterThan(0)) row.Line.Include = true;
            Recompute(_plan);
            _rebalancing = false;
            UpdateTotals();
        }

        private void OnLineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_rebalancing || _plan is null || sender is not AllocationPlanLine line) return;
            if (e.PropertyName != nameof(AllocationPlanLine.Include)) return;

            _rebalancing = true;
            // Re-including a line refills it from what the other lines leave over. Excluding it
            // zeroes its packs, which frees that stock in every other row's Available.
            if (line.Include)
                FillSingleLine(_plan, line);
            else
                foreach (var p in line.Packs)
                    p.Qty = 0;
            Recompute(_plan);
            _rebalancing = false;
            UpdateTotals();
        }

        private void Preview(AllocationStrategy chosen)
        {
            // Only the first preview queries the database.
            if (_ctx is null)
                Progress.ShowModal("Auto Allocate", _ => { _ctx = LoadContext(_rows); });

            _strategy = chosen;
            // BuildPlan resets the pool's consumption, so each strategy starts from the full
            // stock, and it returns new row and line objects to subscribe to.
            _plan = BuildPlan(_ctx!, chosen);
            foreach (var r in _plan.Rows) r.PropertyChanged += OnRowChanged;
            foreach (var l in _plan.Lines) l.PropertyChanged += OnLineChanged;
            LinesHost.ItemsSource = null;
            LinesHost.ItemsSource = _plan.Lines;

            if (_plan.Skipped.Count > 0)
            {
                // Lists each skipped line with its reason, one per bullet.
                SkipInfo.Text = $"Not allocated ({_plan.Skipped.Count}) - nothing to do:\n•  " + string.Join("\n•  ", _plan.Skipped);
                SkipScroller.Visibility = Visibility.Visible;
            }
            else
            {
                SkipScroller.Visibility = Visibility.Collapsed;
            }

            // Bold marks which strategy the current plan was built with.
            PickButton.FontWeight = chosen == AllocationStrategy.MinimisePick ? FontWeights.Bold : FontWeights.Normal;
            HoldButton.FontWeight = chosen == AllocationStrategy.MinimiseHolding ? FontWeights.Bold : FontWeights.Normal;
            UpdateTotals();
        }

        /// <summary>
        /// Reads the selected requisition lines afresh, what their stock movements already hold
        /// for each (as counted and exploded), what is on order for each, and every holding of
        /// their products with stock available, exploded for the pool.
        /// </summary>
        private static AllocationContext LoadContext(CoreRow[] rows)
        {
            var ctx = new AllocationContext();
            // The selected rows only supply IDs; the lines are queried again so their quantities
            // are current.
            var ids = rows.Select(r => r.Get<JobRequisitionItem, Guid>(x => x.ID)).ToArray();
            ctx.Lines = Client.Query(Filter<JobRequisitionItem>.Where(x => x.ID).InList(ids),
                Columns.None<JobRequisitionItem>().Add(x => x.ID).Add(x => x.Qty).Add(x => x.OnOrder)
                    .Add(x => x.Job.ID).Add(x => x.Job.JobNumber).Add(x => x.Requisition.Number)
                    .Add(x => x.Product.ID).Add(x => x.Product.Code).Add(x => x.Product.Name)
                    .Add(x => x.Style.ID).Add(x => x.Style.Code).AddDimensionsColumns(x => x.Dimensions))
                .ToList<JobRequisitionItem>();
            // Copied into a dictionary so ComputeRequiredUnits can look up on-order quantities by
            // ID.
            foreach (var line in ctx.Lines)
                ctx.OnOrderByLine[line.ID] = line.OnOrder;

            var movements = Client.Query(Filter<StockMovement>.Where(x => x.JobRequisitionItem.ID).InList(ids),
                Columns.None<StockMovement>().Add(x => x.JobRequisitionItem.ID).Add(x => x.Units).AddDimensionsColumns(x => x.Dimensions))
                .ToObjects<StockMovement>();
            foreach (var movement in movements)
            {
                // The exploded units come from the movement's own dimensions and quantity. Both
                // raw and exploded totals are kept for each line.
                var (units, _) = DimensionUtils.ConvertDimensions(movement.Dimensions, movement.Units, 0, Client<ProductDimensionUnit>.Provider);
                // The first movement for a line gets a (0, 0) default.
                var applied = ctx.AppliedByLine.GetValueOrDefault(movement.JobRequisitionItem.ID);
                ctx.AppliedByLine[movement.JobRequisitionItem.ID] = (applied.Qty + movement.Units, applied.Units + units);
            }

            var products = ctx.Lines.Select(x => x.Product.ID).Distinct().ToArray();
            var holdings = Client.Query(Filter<StockHolding>.Where(x => x.Product.ID).InList(products),
                Columns.None<StockHolding>().Add(x => x.ID).Add(x => x.Product.ID).Add(x => x.Job.ID)
                    .Add(x => x.Location.ID).Add(x => x.Location.Code).Add(x => x.Style.ID).Add(x => x.Style.Code)
                    .Add(x => x.Units).Add(x => x.Available).Add(x => x.AverageValue).AddDimensionsColumns(x => x.Dimensions))
                .ToObjects<StockHolding>();
            // Holdings with nothing available never enter the pool.
            foreach (var holding in holdings.Where(x => x.Available.IsEffectivelyGreaterThan(0)))
            {
                // Converts a copy so the holding's own dimensions stay unconverted for the
                // matching in BuildTiers and the comparison in CreateAllocationMovements. The
                // amount exploded is Available, not Units.
                var (exploded, _) = DimensionUtils.ConvertDimensions(holding.Dimensions.Copy<StockDimensions>(), holding.Available, 0, Client<ProductDimensionUnit>.Provider);
                ctx.Pool.Add(new AllocationCandidate { Holding = holding, InitialRemaining = exploded, ExplodedRemaining = exploded });
            }
            return ctx;
        }

        // ---- Core algorithm (preview-side: nothing writes to the database) --------------------

        private AllocationPlan BuildPlan(AllocationContext ctx, AllocationStrategy strategy)
        {
            // A previous preview's AutoFill consumed ExplodedRemaining; this restores it before
            // the tiers are sorted by it.
            foreach (var c in ctx.Pool) c.ExplodedRemaining = c.InitialRemaining;
            var plan = new AllocationPlan();

            foreach (var item in ctx.Lines)
            {
                var productName = string.IsNullOrWhiteSpace(item.Product.Name) ? item.Product.Code : $"{item.Product.Code} - {item.Product.Name}";
                var styleSuffix = string.IsNullOrWhiteSpace(item.Style.Code) ? "" : $" ({item.Style.Code})";
                var header = $"Job {item.Job.JobNumber}  #{item.Requisition.Number}  {productName}{styleSuffix}";

                // Decides whether the need is measured in exploded units and whether holdings
                // match by unit alone.
                var hasConversion = DimensionUtils.HasConversion(item.Dimensions, Client<ProductDimensionUnit>.Provider);

                var needed = ComputeRequiredUnits(item, hasConversion, ctx.AppliedByLine, ctx.OnOrderByLine);

                // Lines needing zero or less (already met by movements plus on-order) are listed
                // as skipped.
                if (!needed.IsEffectivelyGreaterThan(0))
                {
                    plan.Skipped.Add($"{header}  -  already covered (in stock / on order)");
                    continue;
                }

                // Tiers are built before any filling, so every line sees the whole pool, and one
                // candidate can appear under several lines.
                var tiers = BuildTiers(item, hasConversion, strategy, ctx.Pool);
                // Flattening keeps tier order, then the size order within each tier.
                var entries = tiers.SelectMany(tier => tier).ToList();
                if (entries.Count == 0)
                {
                    plan.Skipped.Add($"{header}  -  no matching available stock to allocate from");
                    continue;
                }

                var line = new AllocationPlanLine
                {
                    Item = item,
                    JRIID = item.ID,
                    Header = $"Job {item.Job.JobNumber}  -  Requi #{item.Requisition.Number}  -  {productName}{styleSuffix}",
                    NeedLabel = $"Needs {Math.Round(needed, 2):0.##}",
                    Needed = Math.Round(needed, 4),
                };
                foreach (var c in entries)
                {
                    var h = c.Holding;
                    // Without a holding style the pack is named by location only; otherwise the
                    // style and unit size are added.
                    var packName = string.IsNullOrWhiteSpace(h.Style.Code) ? h.Location.Code : $"{h.Location.Code} ({h.Style.Code}) {h.Dimensions.UnitSize}";
                    line.Packs.Add(new AllocationPackRow
                    {
                        Candidate = c,
                        Line = line,
                        Pack = packName,
                        PackTotal = Math.Round(c.InitialRemaining, 4),
                    });
                }

                plan.Lines.Add(line);
                plan.Rows.AddRange(line.Packs);
            }

            // AutoFill sets the quantities, then Recompute derives each row's Available and
            // LineTotal from them.
            AutoFill(plan);
            Recompute(plan);
            return plan;
        }

        // Greedy single pass, largest need first - fills every line as best it can from its
        // packs in order.
        private static void AutoFill(AllocationPlan plan)
        {
            // Only candidates used by this plan are reset, which lets AutoFill run again on the
            // same plan.
            foreach (var c in plan.Rows.Select(r => r.Candidate).Distinct())
                c.ExplodedRemaining = c.InitialRemaining;

            // Lines needing the most claim shared packs first. Example: lines needing 8 and 3
            // share a pack of 10; the 8-line takes 8, and the 3-line takes 2 there and the last 1
            // from its next pack.
            foreach (var line in plan.Lines.OrderByDescending(l => l.Needed))
            {
                var remaining = line.Needed;
                foreach (var row in line.Packs)
                {
                    // Once the need is met, the remaining packs on that line are set to zero.
                    if (!remaining.IsEffectivelyGreaterThan(0))
                    {
                        row.Qty = 0;
                        continue;
                    }

                    // Max(0) keeps an overdrawn candidate from giving a negative take. The
                    // unrounded take is then subtracted below.
                    var take = Math.Min(remaining, Math.Max(0, row.Candidate.ExplodedRemaining));
                    row.Qty = Math.Round(take, 4);
                    row.Candidate.ExplodedRemaining -= take;
                    remaining -= take;
                }
            }
        }

        // Recomputes each row's Available (how much more this row could take without breaching
        // its line's need or the pack's total qty, given every other row's current allocation)
        // and its line total. Rows of skipped lines get zero.
        private static void Recompute(AllocationPlan plan)
        {
            // Includes rows of excluded lines, whose quantities OnLineChanged has already set to
            // zero.
            var candidateTotals = new Dictionary<AllocationCandidate, double>();
            foreach (var row in plan.Rows)
                candidateTotals[row.Candidate] = candidateTotals.GetValueOrDefault(row.Candidate) + row.Qty;

            foreach (var line in plan.Lines)
            {
                var lineTotal = line.Packs.Sum(p => p.Qty);
                foreach (var row in line.Packs)
                {
                    if (!line.Include)
                    {
                        row.Available = 0;
                        row.LineTotal = 0;
                        continue;
                    }

                    var othersOnLine = lineTotal - row.Qty;
                    var othersOnCandidate = candidateTotals[row.Candidate] - row.Qty;
                    var availOnLine = line.Needed - othersOnLine;
                    var availOnCandidate = row.Candidate.InitialRemaining - othersOnCandidate;
                    // Available is the most this row may hold in total. Example: the line needs 10
                    // and holds 8, 2 of it in this row, giving 4 on the line; the pack started at
                    // 5 with 3 used elsewhere, giving 2; Available = 2.
                    row.Available = Math.Round(Math.Max(0, Math.Min(availOnLine, availOnCandidate)), 4);
                    row.LineTotal = Math.Round(lineTotal, 4);
                }
            }
        }

        // Fills one re-included line from whatever the other lines' current allocations leave
        // over, without disturbing those other lines.
        private static void FillSingleLine(AllocationPlan plan, AllocationPlanLine line)
        {
            // Per-candidate totals from every other line. These are left untouched, and only this
            // line's rows are overwritten.
            var otherTotals = new Dictionary<AllocationCandidate, double>();
            foreach (var row in plan.Rows)
                if (!ReferenceEquals(row.Line, line))
                    otherTotals[row.Candidate] = otherTotals.GetValueOrDefault(row.Candidate) + row.Qty;

            var remaining = line.Needed;
            foreach (var row in line.Packs)
            {
                // Leftover can be negative when other lines already over-use a pack, so the take
                // is clamped to zero.
                var leftover = row.Candidate.InitialRemaining - otherTotals.GetValueOrDefault(row.Candidate);
                var take = Math.Max(0, Math.Min(remaining, leftover));
                row.Qty = Math.Round(take, 4);
                otherTotals[row.Candidate] = otherTotals.GetValueOrDefault(row.Candidate) + take;
                remaining -= take;
            }
        }

        // ---- Core algorithm (commit-side) -----------------------------------------------------

        private (int Full, int Partial, int Unchanged) CommitPlan(AllocationPlan plan)
        {
            // Saved before any movement exists, so every movement can reference the batch ID.
            var batch = new StockMovementBatch
            {
                TimeStamp = DateTime.Now,
                Type = StockMovementBatchType.System,
                Notes = "Auto Allocation (Reservation Management)",
            };
            batch.Employee.ID = App.EmployeeID;
            Client.Save(batch, "Created for auto allocation");

            var movements = new List<StockMovement>();
            _convertedHoldings.Clear();
            foreach (var line in plan.Lines)
            {
                if (!line.Include) continue;

                // The line's dimensions are exploded (with quantity 1) on a copy. This is what
                // decides whether a holding needs a conversion pair.
                var dims = line.Item.Dimensions.Copy<StockDimensions>();
                DimensionUtils.ConvertDimensions(dims, 1, 0, Client<ProductDimensionUnit>.Provider);

                foreach (var row in line.Packs)
                {
                    // Rows with no quantity produce no movements.
                    if (!row.Qty.IsEffectivelyGreaterThan(0)) continue;
                    CreateAllocationMovements(line.Item, dims, row.Candidate.Holding, row.Qty, batch.ID, movements);
                }
            }

            // All movements are saved in one call, and only if there is at least one.
            if (movements.Count > 0)
                Client.Save(movements, "Auto allocated from Reservation Management Screen");

            var full = 0;
            var partial = 0;
            var unchanged = 0;
            foreach (var line in plan.Lines)
            {
                var allocating = line.Include ? line.Packs.Sum(p => p.Qty) : 0;
                if (!allocating.IsEffectivelyGreaterThan(0)) { unchanged++; continue; }
                // A tolerance of 0.0001 counts a line as full despite the four-place rounding of
                // row quantities.
                if (allocating + 0.0001 >= line.Needed) full++; else partial++;
            }

            return (full, partial, unchanged);
        }

        // ---- Tier building --------------------------------------------------------------------

        // Splits the matching holdings with stock left into four tiers, in this order:
        //   same job + same style
        //   no job + same style
        //   same job + blank or company-default style
        //   no job + blank or company-default style
        // Each tier is ordered largest first for MinimisePick and smallest first for
        // MinimiseHolding.
        private List<AllocationCandidate>[] BuildTiers(
            JobRequisitionItem item, bool hasConversion, AllocationStrategy strategy, List<AllocationCandidate> pool)
        {
            var tier1 = new List<AllocationCandidate>();
            var tier2 = new List<AllocationCandidate>();
            var tier3 = new List<AllocationCandidate>();
            var tier4 = new List<AllocationCandidate>();

            // With no company default style this falls back to Guid.Empty, so only blank-style
            // holdings count as any style.
            var companyDefaultStyleID = _companyDefaultStyle?.ID ?? Guid.Empty;

            foreach (var c in pool)
            {
                if (!c.ExplodedRemaining.IsEffectivelyGreaterThan(0)) continue;
                var h = c.Holding;
                if (h.Product.ID != item.Product.ID) continue;
                // Converting lines match holdings on unit alone. Other lines need dimensions equal
                // to the item's.
                var dimMatch = hasConversion
                    ? h.Dimensions.Unit.ID == item.Dimensions.Unit.ID
                    : h.Dimensions.Equals(item.Dimensions);
                if (!dimMatch) continue;

                var isSameJob = h.Job.ID == item.Job.ID;
                var isNoJob = h.Job.ID == Guid.Empty;
                // Holdings tied to a different job are never offered.
                if (!isSameJob && !isNoJob) continue;

                var isSameStyle = h.Style.ID == item.Style.ID;
                var isAnyStyle = h.Style.ID == Guid.Empty || h.Style.ID == companyDefaultStyleID;

                // The else-if chain puts each candidate in exactly one tier. A holding with
                // another, non-default style lands in none.
                if (isSameJob && isSameStyle) tier1.Add(c);
                else if (isNoJob && isSameStyle) tier2.Add(c);
                else if (isSameJob && isAnyStyle) tier3.Add(c);
                else if (isNoJob && isAnyStyle) tier4.Add(c);
            }

            // Ordered by exploded quantity, which BuildPlan has just reset to the full amount.
            Comparison<AllocationCandidate> order = strategy == AllocationStrategy.MinimisePick
                ? (a, b) => b.ExplodedRemaining.CompareTo(a.ExplodedRemaining)
                : (a, b) => a.ExplodedRemaining.CompareTo(b.ExplodedRemaining);

            tier1.Sort(order);
            tier2.Sort(order);
            tier3.Sort(order);
            tier4.Sort(order);

            return new List<AllocationCandidate>[] { tier1, tier2, tier3, tier4 };
        }

        /// <summary>
        /// Qty still needed to fully cover this requisition line, net of what is already allocated
        /// to it and what is on order - in exploded units when the line's dimensions convert.
        /// </summary>
        private double ComputeRequiredUnits(
            JobRequisitionItem item, bool hasConversion,
            IReadOnlyDictionary<Guid, (double Qty, double Units)> appliedByLine,
            IReadOnlyDictionary<Guid, double> onOrderByLine)
        {
            var onOrder = onOrderByLine.TryGetValue(item.ID, out var oo) ? oo : 0;
            // A line with no movements counts as zero applied in both raw and exploded terms.
            var applied = appliedByLine.TryGetValue(item.ID, out var a) ? a : (Qty: 0, Units: 0.0);

            if (hasConversion)
            {
                var (exploded, _) = DimensionUtils.ConvertDimensions(item.Dimensions.Copy<StockDimensions>(), item.Qty, 0, Client<ProductDimensionUnit>.Provider);
                // Example: 10 exploded needed, 4 applied, 3 on order gives 3. Rounding to ten
                // places trims floating-point residue before the greater-than-zero test.
                return Math.Round(exploded - applied.Units - onOrder, 10);
            }

            return Math.Round(item.Qty - applied.Qty - onOrder, 10);
        }

        // ---- Movement template ----------------------------------------------------------------
        // Identical for both strategies; only the tier search above differs.
        private void CreateAllocationMovements(
            JobRequisitionItem target, StockDimensions targetDims, StockHolding holding,
            double issuedExploded, Guid batchID, List<StockMovement> movements)
        {
            // One transfer ID links both the conversion pair and the allocation pair created for
            // this row.
            var transferId = Guid.NewGuid();

            // Step 1 - "Dimensions" (only if the holding's dimensions differ from the target
            // line's dimensions and the holding has not already been converted in this commit).
            if (!holding.Dimensions.Equals(targetDims) && _convertedHoldings.Add(holding))
            {
                var holdingSide = holding.CreateMovement();
                holdingSide.Dimensions = holding.Dimensions.Copy<StockDimensions>();
                holdingSide.JobRequisitionItem.ID = Guid.Empty;
                holdingSide.Job.ID = holding.Job.ID;
                holdingSide.Batch.ID = batchID;
                holdingSide.Employee.ID = App.EmployeeID;
                holdingSide.Date = DateTime.Now;
                holdingSide.Product.ID = target.Product.ID;
                holdingSide.Notes = "Auto Allocate - converting dimensions of holding to allocate to a job requisition item.";
                holdingSide.System = true;
                // Issues the holding's whole unit count at its original dimensions; the matching
                // leg below receives it back in exploded units at the converted cost.
                holdingSide.Issued = holding.Units;
                holdingSide.Cost = holding.AverageValue;

                // This converts holding.Dimensions in place, so the receive leg and the allocation
                // legs below, all created from the holding, carry the converted dimensions.
                var (explodedUnits, explodedCost) = DimensionUtils.ConvertDimensions(holding.Dimensions, holding.Units, holding.AverageValue, Client<ProductDimensionUnit>.Provider);
                var targetSide = holding.CreateMovement();
                targetSide.JobRequisitionItem.ID = Guid.Empty;
                targetSide.Job.ID = holding.Job.ID;
                targetSide.Batch.ID = batchID;
                targetSide.Employee.ID = App.EmployeeID;
                targetSide.Date = DateTime.Now;
                targetSide.Product.ID = target.Product.ID;
                targetSide.Notes = "Auto Allocate - converting dimensions of holding to allocate to a job requisition item.";
                targetSide.System = true;
                targetSide.Received = explodedUnits;
                targetSide.Cost = explodedCost;

                StockMovement.LinkTransfers(holdingSide, targetSide, transferId);
                movements.Add(holdingSide);
                movements.Add(targetSide);
            }

            // Step 2 - issue from the source holding.
            var writeOff = holding.CreateMovement();
            writeOff.Batch.ID = batchID;
            writeOff.Employee.ID = App.EmployeeID;
            writeOff.Date = DateTime.Now;
            writeOff.Product.ID = target.Product.ID;
            writeOff.Cost = holding.AverageValue;
            writeOff.Job.ID = holding.Job.ID;
            writeOff.Issued = issuedExploded;
            writeOff.JobRequisitionItem.ID = Guid.Empty;
            writeOff.Notes = $"Auto Allocate - allocating to Job {target.Job.JobNumber} for Requisition Line";

            // Step 3 - receive against the requisition item's own job.
            var shift = holding.CreateMovement();
            shift.Batch.ID = batchID;
            shift.Employee.ID = App.EmployeeID;
            shift.Date = DateTime.Now;
            shift.Product.ID = target.Product.ID;
            shift.Cost = holding.AverageValue;
            shift.Job.ID = target.Job.ID;
            shift.Received = issuedExploded;
            shift.JobRequisitionItem.ID = target.ID;
            shift.Notes = $"Auto Allocate - allocating to Job {target.Job.JobNumber} for Requisition Line";

            StockMovement.LinkTransfers(writeOff, shift, transferId);
            movements.Add(writeOff);
            movements.Add(shift);
        }
    }
}
