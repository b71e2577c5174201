/*
 * Runs a dialog that takes quantities out of one stock holding against job requisition items, in
 * one of three modes: issue to a job, transfer to a location and job, or release allocations. The
 * constructor builds grid rows from the holding's stock movements. Setting Mode then runs
 * UpdateMode, which sets the title, the header parts shown and the rows that can be edited. The
 * job and location boxes look for an exact match first and open a lookup dialog when none is
 * found. Each change raises notifications so that CanSave is worked out again, and GetQuantities,
 * GetTargetLocation and Job expose the choices made.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Syncfusion.Data;

namespace PrivaTor.Panels.Products.Locations
{
    public partial class StockHoldingRelocationWindow : Window, INotifyPropertyChanged
    {
        public enum RelocationMode
        {
            Issue,
            Transfer,
            ReleaseAllocations
        }

        /// <summary>
        /// Set in the constructor before SetRequisitionItems, because that method's movement filter
        /// is built from this holding.
        /// </summary>
        public StockHolding From { get; private init; }

        private RelocationMode _mode;

        private bool _showFrom = true;
        private bool _isTargetEditable = true;
        private bool _isJobEditable;
        private StockLocation _originalTarget;
        private Job _originalJob;
        private Job _job;
        private StockLocation _to;
        private bool _requireChangeTarget;

        /// <summary>
        /// Each set runs UpdateMode again, even when the value has not changed.
        /// </summary>
        public RelocationMode Mode
        {
            get => _mode;
            set
            {
                _mode = value;
                UpdateMode();
            }
        }
        
        /// <summary>
        /// Computed from three flags, so the setter of each flag also raises a notification for
        /// ShowHeader.
        /// </summary>
        public bool ShowHeader => ShowFrom || IsTargetEditable || IsJobEditable;
        
        public bool ShowFrom
        {
            get => _showFrom;
            set
            {
                _showFrom = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowHeader));
            }
        }

        public bool IsTargetEditable
        {
            get => _isTargetEditable;
            set
            {
                _isTargetEditable = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowHeader));
            }
        }

        public bool IsJobEditable
        {
            get => _isJobEditable;
            set
            {
                _isJobEditable = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowHeader));
            }
        }

        /// <summary>
        /// Also sets To, so the starting target counts as unchanged when CanSave compares To with
        /// OriginalTarget.
        /// </summary>
        public StockLocation OriginalTarget
        {
            get => _originalTarget;
            set
            {
                _originalTarget = value;
                To = value;
            }
        }

        /// <summary>
        /// Also sets Job, which runs UpdateMode again, so in Issue mode the rows become editable or
        /// locked to match this job.
        /// </summary>
        public Job OriginalJob
        {
            get => _originalJob;
            set
            {
                _originalJob = value;
                Job = value;
            }
        }
        
        /// <summary>
        /// Raises the dotted names so that bindings on JobNumber and Name refresh. Because it runs
        /// UpdateMode, choosing a new job in Issue mode changes which rows may be issued.
        /// </summary>
        public Job Job
        {
            get => _job;
            set
            {
                _job = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanSave));
                OnPropertyChanged("Job.JobNumber");
                OnPropertyChanged("Job.Name");
                UpdateMode();
            }
        }

        public StockLocation To
        {
            get => _to;
            set
            {
                _to = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanSave));
                
                OnPropertyChanged("To.Code");
                OnPropertyChanged("To.Description");
            }
        }

        public bool RequireChangeTarget
        {
            get => _requireChangeTarget;
            set
            {
                _requireChangeTarget = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanSave));
            }
        }

        /// <summary>
        /// Needs a positive issued total and, where the target is editable, a target with a
        /// non-empty ID. With RequireChangeTarget set, at least one editable field must differ from
        /// its original. For example, in Transfer mode with To equal to OriginalTarget but a
        /// different Job, this returns true. If both are unchanged, it returns false.
        /// </summary>
        public bool CanSave
        {
            get
            {
                if (Grid.TotalIssued <= 0) return false;
                if (IsTargetEditable)
                {
                    if ((To?.ID ?? Guid.Empty) == Guid.Empty) return false;
                }

                if (RequireChangeTarget)
                {
                    if (IsTargetEditable && IsJobEditable)
                    {
                        return (To?.ID ?? Guid.Empty) != (OriginalTarget?.ID ?? Guid.Empty) ||
                               (Job?.ID ?? Guid.Empty) != (OriginalJob?.ID ?? Guid.Empty);
                    }
                    if (IsTargetEditable)
                    {
                        return (To?.ID ?? Guid.Empty) != (OriginalTarget?.ID ?? Guid.Empty);
                    }
                    if (IsJobEditable)
                    {
                        return (Job?.ID ?? Guid.Empty) != (OriginalJob?.ID ?? Guid.Empty);
                    }
                }
                
                return true;
            }
        }

        public StockHoldingRelocationWindow(StockHolding from, 
            IEnumerable<JobRequisitionItem> items, 
            RelocationMode mode)
        {
            // Asks the client to make sure Location.Code is loaded on the holding before any use
            // of it.
            Client.EnsureColumns(from,
                Columns.None<StockHolding>()
                    .Add(x => x.Location.Code));
            
            From = from;
            // InitializeComponent must run before SetRequisitionItems, which fills Grid. Mode
            // comes last so that UpdateMode works on rows that are already loaded.
            InitializeComponent();
            SetRequisitionItems(items);
            Mode = mode;
        }

        private void UpdateMode()
        {
            switch (Mode)
            {
                case RelocationMode.Issue:
                    // A null Job gives Guid.Empty. Then every requisitioned row is locked, and
                    // only the unrequisitioned row stays editable.
                    var jobID = Job?.ID ?? Guid.Empty;
                    foreach (var item in Grid.Items)
                    {
                        if (item.JRI.ID != Guid.Empty && item.JRI.Job.ID != jobID)
                        {
                            item.Editable = false;
                            // Zeroing Issued on locked rows keeps amounts for another job out of
                            // TotalIssued and GetQuantities.
                            item.Issued = 0;
                        }
                        else
                        {
                            item.Editable = true;
                        }
                    }
                    Title = "Issue Items";
                    IsJobEditable = true;
                    IsTargetEditable = false;
                    ShowFrom = true;
                    break;
                case RelocationMode.Transfer:
                    foreach (var item in Grid.Items)
                    {
                        // Unrequisitioned stock can always be moved. Allocated rows can be moved
                        // only when the user holds CanEditAllocatedJobRequisitions.
                        item.Editable = item.JRI.ID == Guid.Empty ||
                            Security.IsAllowed<CanEditAllocatedJobRequisitions>();
                    }
                    IsJobEditable = true;
                    IsTargetEditable = true;
                    ShowFrom = false;
                    RequireChangeTarget = true;
                    Title = "Transfer Stock";
                    break;
                // This mode leaves the Editable flag of each row and RequireChangeTarget as they
                // were.
                case RelocationMode.ReleaseAllocations:
                    ShowFrom = false;
                    IsTargetEditable = false;
                    IsJobEditable = false;
                    Title = "Release Stock";
                    break;
            }
        }

        /// <summary>
        /// TotalIssued feeds CanSave, so the button state has to be worked out again when the
        /// grid's total changes.
        /// </summary>
        private void Grid_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Grid.TotalIssued))
            {
                OnPropertyChanged(nameof(CanSave));
            }
        }

        public void SetRequisitionItems(IEnumerable<JobRequisitionItem> items)
        {
            var requisitionItems = items.AsIList();

            // The unrequisitioned entry, which has an empty ID, has no movements of its own, so
            // only real IDs go into the query.
            var requisitionItemIDs = requisitionItems.Select(x => x.ID).Where(x => x != Guid.Empty).ToArray();
            // Sums the Units of this holding's movements for each requisition item. For example,
            // movements of 5 and -2 for one item give 3 still held for it.
            var quantities = Client.Query<StockMovement>(
                    StockHolding.GetFilter(From)
                        .Combine(FilterBuilder
                            .InList<StockMovement, Guid>(Filter<StockMovement>.Where(x => x.JobRequisitionItem.ID), requisitionItemIDs)),
                    
                    Columns.None<StockMovement>().Add(x => x.Units).Add(x => x.JobRequisitionItem.ID))
                .ToObjects<StockMovement>()
                .GroupBy(x => x.JobRequisitionItem.ID)
                .ToDictionary(x => x.Key, x => x.Sum(a => a.Units));

            var jItems = new List<StockHoldingRelocationItem>();
            var uItems = new List<StockHoldingRelocationItem>();
            
            foreach (var item in requisitionItems)
            {
                // Requisitioned items take their remaining held units, or 0 if they have no
                // movements. The unrequisitioned entry uses its own Qty.
                var qty = item.ID != Guid.Empty
                    ? quantities.GetValueOrDefault(item.ID)
                    : item.Qty;
                // Requisitioned items with nothing left in this holding get no row.
                if (item.ID != Guid.Empty && qty <= 0) continue;
                var row = new StockHoldingRelocationItem()
                {
                    Issued = 0,
                    Quantity = qty,
                    MaxValue = item.ID == Guid.Empty ? double.MaxValue : qty,
                    Text = item.ID == Guid.Empty
                        ? "Unrequisitioned Items"
                        : $"{item.Job.JobNumber}: #{item.Requisition.Number} ({item.Requisition.Description})",
                    JRI = item
                };
                
                if(item.ID == Guid.Empty)
                {
                    uItems.Add(row);
                }
                else
                {
                    jItems.Add(row);
                }
            }
            
            // Job rows are numbered "1. ", "2. " and so on, and are added after the
            // unrequisitioned rows, so those rows come first and have no number.
            var n = 1;
            foreach (var row in jItems)
            {
                row.ItemNumber = $"{n}. ";
                uItems.Add(row);
                n++;
            }
            Grid.Items = uItems;
            Grid.Refresh(true, true);
        }

        public Dictionary<Guid, double> GetQuantities()
        {
            // Keyed by requisition item ID, with the unrequisitioned row under Guid.Empty.
            // ToDictionary throws if two rows share an ID.
            return Grid.Items.ToDictionary(x => x.JRI.ID, x => x.Issued);
        }

        public void SelectAll()
        {
            // Observing is switched off while Issued is set on many rows, then switched back on
            // once they are all done.
            Grid.SetObserving(false);
            foreach (var item in Grid.Items)
            {
                if (item.Editable)
                {
                    // Clamps to the range 0 to MaxValue. A Quantity of -1 gives 0. A Quantity of 8
                    // with a MaxValue of 8 gives 8.
                    item.Issued = Math.Min(Math.Max(0, item.Quantity), item.MaxValue);
                }
            }
            Grid.SetObserving(true);
        }

        /// <summary>
        /// When no target is chosen, returns a new empty StockLocation instead of null.
        /// </summary>
        public StockLocation GetTargetLocation() => To ?? new StockLocation();
        
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Opens the StockLocation lookup, seeded with a Contains filter on the given column and
        /// value. Returns null when the dialog is cancelled.
        /// </summary>
        public static StockLocation? LookupLocation(string? column = null, string? value = null)
        {
            var dialog = new MultiSelectDialog<StockLocation>(
                LookupFactory.DefineFilter<StockLocation>(),
                Columns.None<StockLocation>()
                    .Add(x => x.ID)
                    .Add(x => x.Code)
                    .Add(x => x.Description),
                false);

            if (dialog.ShowDialog(column, value, FilterType.Contains))
            {
                // Only the first returned row is used, even if more than one was selected.
                return dialog.Data().Rows.First().ToObject<StockLocation>();
            }

            return null;
        }

        private bool DoLookupLocation(string? column, string? value)
        {
            var newTarget = LookupLocation(column, value);
            if (newTarget != null)
            {
                To = newTarget;
                return true;
            }

            return false;
        }
        
        private void ToBox_LostFocus(object sender, RoutedEventArgs e)
        {
            DoSearchLocation();
        }

        private void ToButton_Click(object sender, RoutedEventArgs e)
        {
            DoLookupLocation(null, null);
        }

        /// <summary>
        /// Runs on LostFocus and on Enter. A blank box clears To. An exact Code match is used as it
        /// is. Otherwise the lookup opens filtered by the typed text, and cancelling it clears To.
        /// </summary>
        private void DoSearchLocation()
        {
            if (ToBox.Text.IsNullOrWhiteSpace())
            {
                To = null;
                return;
            }
            // Enter followed by LostFocus reaches this point twice. The second call stops here
            // because the text now matches To.Code.
            if (ToBox.Text == To?.Code)
            {
                return;
            }

            var location = Client.Query<StockLocation>(FilterBuilder
                        .IsEqualTo(Filter<StockLocation>.Where(x => x.Code), ToBox.Text), 
                    Columns.None<StockLocation>()
                        .Add(x => x.ID)
                        .Add(x => x.Code)
                        .Add(x => x.Description))
                .ToObjects<StockLocation>()
                .FirstOrDefault();

            if (location != null)
            {
                To = location;
            }
            else
            {
                if (!DoLookupLocation("Code", ToBox.Text))
                {
                    To = null;
                }
            }
        }

        private void ToBox_OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                DoSearchLocation();
            }
        }

        /// <summary>
        /// Works like LookupLocation, but for jobs, and sets Job directly, which runs UpdateMode.
        /// </summary>
        private bool DoLookupJob(string? column, string? value)
        {
            var dialog = new MultiSelectDialog<Job>(
                LookupFactory.DefineFilter<Job>(),
                Columns.None<Job>()
                    .Add(x => x.ID)
                    .Add(x => x.JobNumber)
                    .Add(x => x.Name),
                false);

            if (dialog.ShowDialog(column, value, FilterType.Contains))
            {
                Job = dialog.Data().Rows.First().ToObject<Job>();
                return true;
            }

            return false;
        }
        
        private void JobBox_LostFocus(object sender, RoutedEventArgs e)
        {
            DoSearchJob();
        }

        private void JobButton_Click(object sender, RoutedEventArgs e)
        {
            DoLookupJob(null, null);
        }

        /// <summary>
        /// Works like DoSearchLocation, but matches on JobNumber. Clearing the job or failing to
        /// find one sets Job to null.
        /// </summary>
        private void DoSearchJob()
        {
            if (JobBox.Text.IsNullOrWhiteSpace())
            {
                Job = null;
                return;
            }
            if (JobBox.Text == Job?.JobNumber)
            {
                return;
            }

            var job = Client.Query<Job>(FilterBuilder
                        .IsEqualTo(Filter<Job>.Where(x => x.JobNumber), JobBox.Text), 
                    Columns.None<Job>()
                        .Add(x => x.ID)
                        .Add(x => x.JobNumber)
                        .Add(x => x.Name))
                .ToObjects<Job>()
                .FirstOrDefault();

            if (job != null)
            {
                Job = job;
            }
            else
            {
                if (!DoLookupJob("JobNumber", JobBox.Text))
                {
                    Job = null;
                }
            }
        }

        private void JobBox_OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                DoSearchJob();
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true tells the caller of ShowDialog to read the quantities,
            // target and job.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
