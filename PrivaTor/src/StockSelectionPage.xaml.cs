/*
 * A dialog for choosing stock holdings to allocate to one job requisition item. The constructor
 * looks up the requisition items that currently own the holdings and builds grid rows, flagging
 * rows whose dimensions differ from the target. It also relays the grid's stock-released event. As
 * the grid's TotalIssued changes, CanSave and RequiredUnits are raised again for binding. On OK,
 * it saves an Adjust batch and, for each row with a positive issued amount, linked issue/receive
 * movements, preceded by a conversion pair when dimensions differ; it then closes with a true
 * result.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;

using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.Primitives;
using System.Windows.Markup;

namespace PrivaTor { 
    /// <summary>
    /// Interaction logic for StockSelectionPage.xaml
    /// </summary>
    public partial class StockSelectionPage : ThemableWindow, System.ComponentModel.INotifyPropertyChanged
    {

        /// <summary>
        /// Pairs a stock holding with the ID of the requisition item it is held for; entries with
        /// Guid.Empty are left out of the constructor's lookup.
        /// </summary>
        public class Holding
        {
            public Holding(StockHolding holding, Guid jobRequisitionItemID)
            {
                StockHolding = holding;
                JobRequisitionItemID = jobRequisitionItemID;
            }

            public StockHolding StockHolding { get; set; }

            public Guid JobRequisitionItemID { get; set; }
        }

        public StockSelectionPage(IEnumerable<Holding> holdings, JobRequisitionItem item, Job issuingJob, StockDimensions targetDimensions, double requiredUnits, bool allocated = false)
        {

            InitializeComponent();

            Grid.OnStockReleased += () => StockReleased?.Invoke();

            Item = item;

            TargetDimensions = targetDimensions;

            // Only non-empty requisition item IDs are queried, and only the columns used by the
            // row label and movement notes are loaded; the result is keyed by ID.
            var jris = Client.Query<JobRequisitionItem>(Filter<JobRequisitionItem>.Where(x => x.ID).InList(holdings.Select(x => x.JobRequisitionItemID).Where(x => x != Guid.Empty).ToArray()),
                Columns.None<JobRequisitionItem>().Add(x => x.ID).Add(x => x.Job.JobNumber).Add(x => x.Requisition.Number).Add(x => x.Requisition.Description))
                .ToObjects<JobRequisitionItem>().ToDictionary(x => x.ID);

            // Each row gets a non-null JRI: when the lookup finds nothing, a new empty
            // JobRequisitionItem is used.
            Grid.Items = holdings.Select(x => new StockSelectionItem()
            {
                JRI = jris.GetValueOrDefault(x.JobRequisitionItemID) ?? new JobRequisitionItem(),
                Holding = x.StockHolding,
                DimensionsMismatch = !x.StockHolding.Dimensions.Equals(TargetDimensions),
            }).ToList();

            Grid.TargetDimensions = targetDimensions;

            IssuingJobID = issuingJob.ID;

            jobLbl.Text = $"Taking stock from Job: {issuingJob.Name} ({issuingJob.JobNumber})";

            Allocated = allocated;

            // For allocated stock, editing depends on the CanEditAllocatedJobRequisitions
            // permission, and setting CanEdit reapplies editability to the rows; the requisition
            // column is also shown.
            if (allocated)
            {
                CanEdit = Security.IsAllowed<CanEditAllocatedJobRequisitions>();
                ShowRequisition = true;
            }

            // Refresh runs after Items and TargetDimensions are set, because the grid's reload
            // converts quantities using TargetDimensions.
            Grid.Refresh();

            TotalRequired = requiredUnits;
            // TotalRequired does not raise change notifications, so the dependent RequiredUnits is
            // raised explicitly.
            OnPropertyChanged(nameof(RequiredUnits));
        }

        public bool CanSave => Grid.TotalIssued > 0;
        public JobRequisitionItem Item { get; set; }
        public StockDimensions TargetDimensions { get; set; }
        public Guid IssuingJobID { get; set; }

        private bool _canEdit = true;

        public bool CanEdit
        {
            get => _canEdit;
            private set
            {
                _canEdit = value;
                UpdateItems();
            }
        }

        private void UpdateItems()
        {
            foreach(var item in Grid.Items)
            {
                // A row is editable only when editing is allowed and its converted quantity is
                // above zero; a holding that converts to 0 stays read-only.
                item.Editable = (_canEdit && item.Quantity.IsEffectivelyGreaterThan(0));
            }
        }

        public bool ShowRequisition { get => Grid.ShowRequisition; set => Grid.ShowRequisition = value; }

        public double TotalRequired { get; set; }
        /// <summary>
        /// Remaining units, never negative: e.g. 10 required with 4 issued gives 6, and with 12
        /// issued gives 0. It is 0 while the grid does not exist yet.
        /// </summary>
        public double RequiredUnits => Grid != null ? Math.Max(0, this.TotalRequired - Grid.TotalIssued) : 0;

        public event Action StockReleased;

        private void Grid_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only TotalIssued changes are relayed, since CanSave and RequiredUnits are both
            // derived from it.
            if (e.PropertyName == nameof(StockSelectionGrid.TotalIssued))
            {
                OnPropertyChanged(nameof(CanSave));
                OnPropertyChanged(nameof(RequiredUnits));
            }
        }

        private bool Allocated;

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Rejects the save when nothing is issued, before any batch is written.
            if (Grid.TotalIssued <= 0)
            {
                MessageWindow.ShowMessage("Please select from at least one holding to reserve.", "Error", MessageWindow.WarningImage);
                return;
            }

            // Taking already-allocated stock requires an explicit Yes; No or Cancel aborts before
            // anything is saved.
            if(Allocated)
            {
                if(MessageWindow.ShowYesNoCancel("You are attempting to take reserved stock that has already been allocated to job requisition items. " + 
                    "Are you sure you wish to proceed? (This will decrease the allocation for the job requisition item being taken from.)", "Confirm re-allocation") != MessageWindowResult.Yes)
                {
                    return;
                }
            }

            var batch = new StockMovementBatch()
            {
                TimeStamp = DateTime.Now,
                Type = StockMovementBatchType.Adjust,
                Notes = $"Allocated to Job {Item.Job.JobNumber}"
            };
            // The batch is saved before the movements so that its ID is available to
            // CreateStockMovements.
            Client.Save(batch, "Created for requisitioning stock");
            var movements = new List<StockMovement>();

            // Only rows with a positive issued amount produce movements; all of them are saved in
            // one call after the loop.
            foreach (var item in Grid.Items.Where(x => x.Issued > 0))
                CreateStockMovements(item, movements, batch);

            Client.Save(movements, "Created from Reservation Management Screen");
            DialogResult = true;
        }

        /// <summary>
        /// Appends two or four movements for one row, all sharing one transfer ID: an optional
        /// conversion pair, then the allocation pair that moves item.Issued from the source job and
        /// requisition item to the target Item's job and ID.
        /// </summary>
        private void CreateStockMovements(StockSelectionItem item, List<StockMovement> movements, StockMovementBatch batch)
        {
            var transferID = Guid.NewGuid();

            // do this first so it is set to the correct dimensions for the JRI

            if(!item.Holding.Dimensions.Equals(TargetDimensions))
            {
                var out_convert = item.Holding.CreateMovement();
                out_convert.Dimensions = item.Holding.Dimensions.Copy();
                out_convert.JobRequisitionItem.ID = item.JRI?.ID ?? Guid.Empty;
                out_convert.Job.ID = IssuingJobID;
                out_convert.Batch.ID = batch.ID;
                out_convert.Employee.ID = App.EmployeeID;
                out_convert.Date = DateTime.Now;
                out_convert.Product.ID = Item.Product.ID;
                out_convert.Notes = "Reservation Management Screen - converting dimensions of holding to allocate to a job requisition item.";
                out_convert.System = true;

                // The conversion issues the holding's full units in its current dimensions and
                // receives the converted quantity and value, so the whole holding is converted,
                // not just the issued part.
                out_convert.Issued = item.Holding.Units;
                out_convert.Cost = item.Holding.AverageValue;

                var (qty, val) = PRSDimensionUtils.DimensionUtils.ConvertDimensions(item.Holding.Dimensions, item.Holding.Units, item.Holding.AverageValue, Client<ProductDimensionUnit>.Provider);

                var in_convert = item.Holding.CreateMovement();

                in_convert.JobRequisitionItem.ID = item.JRI?.ID ?? Guid.Empty;
                in_convert.Job.ID = IssuingJobID;
                in_convert.Batch.ID = batch.ID;
                in_convert.Employee.ID = App.EmployeeID;
                in_convert.Date = DateTime.Now;
                in_convert.Product.ID = Item.Product.ID;
                in_convert.Notes = "Reservation Management Screen - converting dimensions of holding to allocate to a job requisition item.";
                in_convert.System = true;

                in_convert.Received = qty;
                in_convert.Cost = val;

                StockMovement.LinkTransfers(out_convert, in_convert, transferID);

                movements.Add(out_convert);
                movements.Add(in_convert);
            }

            var out_movement = CreateBaseMovement(item, batch.ID, item.JRI);
            out_movement.Job.ID = IssuingJobID;
            out_movement.Issued = item.Issued ;
            out_movement.JobRequisitionItem.ID = item.JRI?.ID ?? Guid.Empty;
            var in_movement = CreateBaseMovement(item, batch.ID, item.JRI);
            // e.g. issuing 3 writes Issued 3 against IssuingJobID and the source requisition item,
            // and Received 3 against Item.Job and Item.ID.
            in_movement.Job.ID = Item.Job.ID;
            in_movement.Received = item.Issued;
            in_movement.JobRequisitionItem.ID = Item.ID;

            StockMovement.LinkTransfers(out_movement, in_movement, transferID);

            movements.Add(out_movement);
            movements.Add(in_movement);
        }
        /// <summary>
        /// Fills the fields shared by both allocation movements; the note names the source
        /// requisition only when fromJRI is non-null, and the cost is the holding's average value.
        /// </summary>
        private StockMovement CreateBaseMovement(StockSelectionItem item, Guid batchid, JobRequisitionItem fromJRI)
        {
            var result = item.Holding.CreateMovement();
            result.Batch.ID = batchid;
            result.Employee.ID = App.EmployeeID;
            result.Date = DateTime.Now;
            result.Product.ID = Item.Product.ID;
            if(fromJRI is null)
                result.Notes = $"Reservation Management Screen - allocating to Job {Item.Job.JobNumber} for Requisition Line";
            else
                result.Notes = $"Reservation Management Screen - allocating to Job {Item.Job.JobNumber} for Requisition Line from " +
                    $"requisition '{fromJRI.Requisition.Number} - {fromJRI.Requisition.Description}' for Job {fromJRI.Job.JobNumber}";
            result.Cost = item.Holding.AverageValue;
            return result;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Reapplies editability after each refresh, because the grid's reload recomputes each
        /// row's Quantity.
        /// </summary>
        private void Grid_OnAfterRefresh(object sender, ObmeLor.DynamicGrid.AfterRefreshEventArgs args)
        {
            UpdateItems();
        }
    }
}
