/*
 * Holds the data objects that the auto-allocation window builds and edits. A candidate wraps one
 * stock holding with its exploded available quantity. The context keeps the requisition lines, the
 * candidate pool and the per-line applied and on-order totals, and is loaded once. Plan lines and
 * pack rows are what the user edits, and both raise PropertyChanged so the window can re-cap after
 * each change. A pack row points to its plan line and to its candidate, which several lines may
 * share, so caps can be worked out both per line and per pack.
 */
using System;
using System.Collections.Generic;
using Selnoto.Classes;

namespace PrivaTor
{
    public partial class ReservationManagementAutoAllocationWindow : ObmeLor.Wpf.ThemableWindow
    {
        // One allocatable holding, weighted by its exploded remaining qty.
        private sealed class AllocationCandidate
        {
            public StockHolding Holding { get; init; } = default!;
            /// <summary>
            /// Reset to InitialRemaining when a plan is built and again in AutoFill, then reduced
            /// as AutoFill takes stock. BuildTiers leaves out candidates whose value is not above
            /// zero.
            /// </summary>
            public double ExplodedRemaining { get; set; }

            // The full (unconsumed) exploded qty of the holding; AutoFill consumes
            // ExplodedRemaining, while the manual-edit paths always work from this value.
            public double InitialRemaining { get; set; }
        }

        // Loaded once from the selected requisition rows and reused by both strategies.
        private sealed class AllocationContext
        {
            public List<JobRequisitionItem> Lines = new();
            public List<AllocationCandidate> Pool = new();
            /// <summary>
            /// Keyed by requisition item ID. Qty sums the raw movement units and Units sums the
            /// converted (exploded) units. ComputeRequiredUnits uses one or the other depending on
            /// whether the line's dimensions convert.
            /// </summary>
            public Dictionary<Guid, (double Qty, double Units)> AppliedByLine = new();
            /// <summary>
            /// On-order quantity per requisition item ID, copied from each loaded line.
            /// </summary>
            public Dictionary<Guid, double> OnOrderByLine = new();
        }

        // One requisition line of the editable plan, with its candidate packs in allocation order.
        private sealed class AllocationPlanLine : System.ComponentModel.INotifyPropertyChanged
        {
            public JobRequisitionItem Item { get; init; } = default!;
            public Guid JRIID { get; init; }
            public string Header { get; init; } = "";
            public string NeedLabel { get; init; } = "";
            public double Needed { get; init; }

            /// <summary>
            /// One row per matching candidate, in tier order, so the order here is the fill order.
            /// </summary>
            public List<AllocationPackRow> Packs { get; } = new();

            /// <summary>
            /// Defaults to included. The setter only notifies on a real change, so assigning the
            /// same value does not trigger the window's line handler.
            /// </summary>
            private bool _include = true;
            public bool Include
            {
                get => _include;
                set { if (_include != value) { _include = value; OnChanged(); } }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        private sealed class AllocationPackRow : System.ComponentModel.INotifyPropertyChanged
        {
            internal AllocationCandidate Candidate { get; init; } = default!;
            public AllocationPlanLine Line { get; init; } = default!;
            public string Pack { get; init; } = "";
            public double PackTotal { get; init; }

            private double _qty;
            public double Qty
            {
                get => _qty;
                // Negative input, whether typed or from DecCommand, is clamped to zero before
                // storing. Only a real change raises the notification that OnRowChanged uses to
                // re-cap.
                set { var v = Math.Max(0, value); if (_qty != v) { _qty = v; OnChanged(); } }
            }

            private double _available;
            public double Available
            {
                get => _available;
                set { if (_available != value) { _available = value; OnChanged(); } }
            }

            private double _lineTotal;
            public double LineTotal
            {
                get => _lineTotal;
                set { if (_lineTotal != value) { _lineTotal = value; OnChanged(); } }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            public AllocationPackRow()
            {
                // Both commands go through the Qty setter, so they are clamped and notify in the
                // same way as a typed edit.
                DecCommand = new Microsoft.Xaml.Behaviors.Core.ActionCommand(() => Qty = Math.Max(0, Qty - 1));
                IncCommand = new Microsoft.Xaml.Behaviors.Core.ActionCommand(() => Qty += 1);
            }

            private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            // Per-row decrement/increment commands.
            public Microsoft.Xaml.Behaviors.Core.ActionCommand DecCommand { get; }
            public Microsoft.Xaml.Behaviors.Core.ActionCommand IncCommand { get; }
        }

        private sealed class AllocationPlan
        {
            public List<AllocationPlanLine> Lines { get; } = new();
            /// <summary>
            /// Every line's rows in one flat list, so totals can be taken per candidate across all
            /// the lines that share it.
            /// </summary>
            public List<AllocationPackRow> Rows { get; } = new();
            public List<string> Skipped { get; } = new();
        }
    }
}
