/*
 * Dialog that reserves stock from purchase order items for one job requisition item. The
 * constructor wraps each order item in a grid row, refreshes the grid, then sets TotalRequired and
 * raises RequiredUnits. When the grid's TotalIssued changes, CanSave and RequiredUnits are raised
 * again, and each grid refresh reapplies row editability. OK builds one allocation per row with a
 * positive issued amount, saves them in one call and closes the dialog with true.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Selnoto.Classes;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for PurchaseOrderItemSelectionPage.xaml
    /// </summary>
    public partial class PurchaseOrderItemSelectionPage : ThemableWindow, INotifyPropertyChanged
	{
		private bool _canEdit = true;

		/// <summary>
		/// Bound state for saving; Grid_PropertyChanged raises it whenever the grid's TotalIssued
		/// changes.
		/// </summary>
		public bool CanSave => Grid.TotalIssued > 0;
		public JobRequisitionItem Item { get; set; }
		public Guid IssuingJobID { get; set; }

		/// <summary>
		/// Stops the Issued column being made editable if the line cannot be deleted
		/// </summary>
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
			// A row is editable only while CanEdit holds and its quantity is effectively above
			// zero, so rows with nothing unallocated stay read-only.
			foreach (var item in Grid.Items)
				item.Editable = _canEdit && item.Quantity.IsEffectivelyGreaterThan(0);
		}

		/// <summary>
		/// used to calculate the unallocated amount
		/// </summary>
		public double TotalRequired { get; set; }

		/// <summary>
		/// Unallocated field: Use to show how many units require the suggestion of purchase orders
		/// </summary>
		public double RequiredUnits {
			get {
				// Shortfall left after the issued amounts, clamped at zero: required 10 with 4
				// issued gives 6, and 12 issued gives 0. It is 0 while Grid is null.
				return Grid == null ? 0 : Math.Max(0, TotalRequired - Grid.TotalIssued);
			}
		}


		public PurchaseOrderItemSelectionPage(IEnumerable<PurchaseOrderItem> orderItems, JobRequisitionItem item, Job issuingJob, double requiredUnits)
		{
			InitializeComponent();

			Item = item;

			Grid.Items = orderItems.Select(x => new PurchaseOrderItemSelectionItem() {OrderItem = x}).ToList();
			IssuingJobID = issuingJob.ID;

			jobLbl.Text = $"Taking stock from orders for Job: {issuingJob.Name} ({issuingJob.JobNumber})";
			// The refresh runs before TotalRequired is set, so RequiredUnits is raised explicitly
			// afterwards to update its binding.
			Grid.Refresh(true, true);
			TotalRequired = requiredUnits;
			OnPropertyChanged(nameof(RequiredUnits));
		}

		private void Grid_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(Grid.TotalIssued))
			{
				OnPropertyChanged(nameof(CanSave));
				OnPropertyChanged(nameof(RequiredUnits));
			}
		}

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			// Same condition as CanSave, checked again so nothing is saved with no quantity
			// issued.
			if (Grid.TotalIssued <= 0)
			{
				MessageWindow.ShowMessage("Please select from at least one purchase order item to reserve.", "Error",
					MessageWindow.WarningImage);
				return;
			}

			List<PurchaseOrderItemAllocation> allocations = new List<PurchaseOrderItemAllocation>();
			
			foreach(var purchaseOrderItem in Grid.Items.Where(x => x.Issued > 0))
			{
				var allocation = new PurchaseOrderItemAllocation();
				// Each allocation copies the order item, the requisition item's job and the
				// requisition item itself, and takes the row's issued amount as its quantity.
				allocation.Item.CopyFrom(purchaseOrderItem.OrderItem);
				allocation.Job.CopyFrom(Item.Job);
				allocation.JobRequisitionItem.CopyFrom(Item);
				allocation.Quantity = purchaseOrderItem.Issued;
				allocations.Add(allocation);
			}
			
			// All allocations go in one save with a fixed note; setting DialogResult to true then
			// closes the dialog.
			Client.Save(allocations, "Allocated to Job Requisition Item");
			DialogResult = true;
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		public event PropertyChangedEventHandler? PropertyChanged;
		protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}


		private void Grid_OnAfterRefresh(object sender, AfterRefreshEventArgs args)
		{
			// Reapplied after every refresh because the grid's reload resets each row's quantity.
			UpdateItems();
		}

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
	}
}
