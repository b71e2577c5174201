/*
 * Embedded purchase order editor that links job requisition items to a purchase order. The
 * constructor builds a blank editor. LoadFromRequiLine reloads the allocation links for an order
 * and loads or clears the editor, but does nothing while a purchase order picked with the Load PO
 * button is showing. Dropping requisition rows adds purchase order items to the editor's item page
 * and records a link for each. OK saves the editor, then allocations and requisition items for the
 * dropped links, and raises OnPurchaseOrderSaved. Cancel reloads the last order.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;

namespace PrivaTor
{
    /// <summary>
    /// Purchasing is an embedded Purchase Order editor
    /// </summary>
    public partial class ReservationManagementPurchasing : UserControl
	{
		/// <summary>
		/// Replaced on load, clear and cancel; LoadFromRequiLine compares its ID so the same order
		/// is not reloaded.
		/// </summary>
		private Selnoto.Classes.PurchaseOrder Order { get; set; } = new Selnoto.Classes.PurchaseOrder();

		public delegate void PurchaseOrderSaved();

		public event PurchaseOrderSaved OnPurchaseOrderSaved;

		public bool EditorChanged { get; private set; } = false;

		/// <summary>
		/// Links each requisition item either to an existing allocation loaded from the server or
		/// to a purchase order item created by a drop. Only the second kind is saved on OK, and the
		/// list also stops one requisition item from being added twice.
		/// </summary>
		private List<JobRequiItemLinking> JobRequiItems = new List<JobRequiItemLinking>();

		/// <summary>
		/// Set when the user picks an order with Load PO, so LoadFromRequiLine ignores calls and
		/// does not replace it. OK and Cancel reset it.
		/// </summary>
		private bool bLoaded = false;

		public ReservationManagementPurchasing()
		{
			InitializeComponent();
			CreatePOEditor();
		}

		//Reload Job Requi Items based on the order
		private void ReloadJobRequiItems(Guid orderID)
		{
			// Cleared first, so an empty order ID leaves no links.
			JobRequiItems.Clear();
			if (orderID != Guid.Empty)
			{
				//Load the JobRequisitionItems links with the Job allocations
				var allocations =  Client.Query<PurchaseOrderItemAllocation>(Filter<PurchaseOrderItemAllocation>.Where(e => e.Item.PurchaseOrder.ID).IsEqualTo(orderID),
					Columns.None<PurchaseOrderItemAllocation>().Add(e => e.ID).Add(e => e.JobRequisitionItem.ID)).ToObjects<PurchaseOrderItemAllocation>();
				
				
				// Only the allocation ID and requisition item ID are queried. Each link gets a
				// requisition item carrying just that ID and no purchase order item, so
				// SaveJRIPOIs skips it.
				foreach(var allocation in allocations)
				{
					var requi = new JobRequisitionItem()
					{
						ID = allocation.JobRequisitionItem.ID
					};
					JobRequiItems.Add( new JobRequiItemLinking(requi, allocation));
				}
			}
		}
		
		public void LoadFromRequiLine(Guid orderID)
		{
			if (!bLoaded)
			{
				ReloadJobRequiItems(orderID);//refresh all the job requi items involved with the order
				// An empty ID clears the editor. An ID equal to the loaded order keeps the editor
				// and any unsaved edits as they are.
				if(orderID != Guid.Empty)
				{
					if (orderID != Order.ID)
						LoadPO(orderID);
				}
				else
				{
					ClearEditor();
				}
			}
		}

		private void LoadPO(Guid orderID)
		{
			// Only the listed columns are loaded. If no order matches, Order and the editor stay
			// unchanged.
			var order = Client.Query<Selnoto.Classes.PurchaseOrder>(Filter<Selnoto.Classes.PurchaseOrder>.Where(x => x.ID).IsEqualTo(orderID),
				Columns.None<Selnoto.Classes.PurchaseOrder>()
					.Add(x => x.ID)
					.Add(x => x.Supplier.ID)
					.Add(x => x.Supplier.Code)
					.Add(x => x.Supplier.Name)
					.Add(x => x.Description)
					.Add(x => x.Category.ID)
					.Add(x => x.Category.Code)
					.Add(x => x.Category.Description)
					.Add(x => x.RaisedBy.ID)
					.Add(x => x.RaisedBy.Code)
					.Add(x => x.RaisedBy.Name)
					.Add(x => x.DueDate)
					.Add(x => x.IssuedBy.ID)
					.Add(x => x.IssuedBy.Code)
					.Add(x => x.IssuedBy.Name)
					.Add(x => x.IssuedDate)
					.Add(x => x.ClosedDate)
					.Add(x => x.PONumber)
			).ToObjects<Selnoto.Classes.PurchaseOrder>().FirstOrDefault();
			
			if (order != null)
			{
				Order = order;
				CreatePOEditor(new[] { order });
			}
		}

		
		private void CreatePOEditor(BaseObject[]? items = null)
		{
			// Every call builds a new editor and wires its handlers again, so the old one is
			// detached first.
			DetailBorder.Child = null;
			Editor = new EmbeddedDynamicEditorForm();
			Editor.SetLayoutType<VerticalDynamicEditorGridLayout>();
			Editor.SetValue(Grid.RowProperty, 1);
			Editor.SetValue(Grid.ColumnProperty, 0);
			Editor.SetValue(Grid.ColumnSpanProperty, 4);
			Editor.HighlightButtons = true;
			// Buttons stay hidden until a value changes; both change handlers reveal them.
			Editor.HideButtons = true;
			EditorChanged = false;

			Editor.OnAfterEditorValueChanged += (sender, args) =>
			{
				EditorChanged = true;
				Editor.HideButtons = false;
				return null;
			};


			// SaveJRIPOIs runs after the editor's SaveItem and reads each linked purchase order
			// item's ID and quantity at that point.
			Editor.OnOK += () =>
			{
				var e = new CancelEventArgs();
				Editor.SaveItem(e);
				Editor.HideButtons = true;
				SaveJRIPOIs();
				OnPurchaseOrderSaved?.Invoke();
				EditorChanged = false;
				bLoaded = false;
			};

			// The ID is kept and Order replaced, so LoadFromRequiLine's same-ID check no longer
			// skips. bLoaded is cleared so the call is not ignored, and the stored order is loaded
			// again.
			Editor.OnCancel += () =>
			{
				Editor.HideButtons = true;
				bLoaded = false;
				var id = Order.ID;
				Order = new Selnoto.Classes.PurchaseOrder();
				JobRequiItems.Clear();
				LoadFromRequiLine(id);
				EditorChanged = false;
			};
			Editor.OnChanged += (object sender, EventArgs args) =>
			{
				EditorChanged = true;
				Editor.HideButtons = false;
			};
			DetailBorder.Child = Editor;


			// With no items, the editor is initialised with a new blank purchase order.
			DynamicGridUtils.CreateDynamicGrid(typeof(DynamicDataGrid<>), typeof(Selnoto.Classes.PurchaseOrder)).InitialiseEditorForm(Editor, items ?? new object[] { new Selnoto.Classes.PurchaseOrder() });

			// Added to every rebuilt editor, since each rebuild replaces the previous buttons.
			var btn = new Button {Content = "Load PO", Height = 30, Margin = new Thickness(2, 0, 0, 0), Padding = new Thickness(15, 0, 15, 0)};
			btn.Click += LoadPO_Click;
			Editor.AddButton(btn);
		}

		private void LoadPO_Click(object sender, RoutedEventArgs e)
		{
			var popup = new PopupList(typeof(Selnoto.Classes.PurchaseOrder), Guid.Empty, new string[0]);
			if (popup.ShowDialog() == true)
			{
				// Set before loading; this path does not reload JobRequiItems for the picked
				// order.
				bLoaded = true;
				LoadPO(popup.ID);
			}
		}

		//After saving the Purchase Order, save the Job Requi Item 
		private void SaveJRIPOIs()
		{
			List<PurchaseOrderItemAllocation> poitems = new List<PurchaseOrderItemAllocation>();
			List<JobRequisitionItem> jobItems = new List<JobRequisitionItem>();
			foreach (var jobReqLink in JobRequiItems)
			{
				// Only links created by a drop hold a purchase order item; links loaded from
				// existing allocations are skipped.
				if (jobReqLink.PurchaseOrderItem != null)
				{
					var item = new PurchaseOrderItemAllocation();
					item.Job.ID = jobReqLink.JobRequiItem.Job.ID;
					item.JobRequisitionItem.ID = jobReqLink.JobRequiItem.ID;
					item.Item.ID = jobReqLink.PurchaseOrderItem.ID;
					item.Quantity = jobReqLink.PurchaseOrderItem.Qty;
					
					poitems.Add(item);
					//Update the Local POAllocation as saved
					jobReqLink.POAllocation = item;
					
					jobItems.Add(jobReqLink.JobRequiItem);
				}
			}

			// Allocations are saved first, then every linked requisition item.
			Client.Save(poitems,  "Updated from Job Requi Review Create Purchase Order");
			Client.Save(jobItems, "Marked as on order");
		}

		private void ClearEditor()
		{
			Order = new Selnoto.Classes.PurchaseOrder();
			CreatePOEditor();
		}


		/// <summary>
		/// Drag and drop function on this form calls this
		/// </summary>
		public void DropItems(IList<CoreRow> rows)
		{
			// First() throws if the editor has no purchase order item page.
			var editor = Editor.Pages.OfType<SupplierPurchaseOrderItemOneToMany>().First();
			if (CreatePOItemsFromRequiItems(rows.ToArray<JobRequisitionItem>(), editor.Items))
			{
				editor.Refresh(false, true);
				editor.DoChanged(); //have to do this to make the skip record data persist
			}
		}

		/// <summary>
		/// Drag and Drop code, first checks to see if the Job Requi Item has been allocated
		/// </summary>
		public bool CreatePOItemsFromRequiItems(IList<JobRequisitionItem> selected, List<PurchaseOrderItem> items)
		{
			//For performance reason, get the dimensions at once
			Client.EnsureColumns(selected, Dimensions.AddDimensionsColumns(
					Columns.None<JobRequisitionItem>().Add(x => x.Qty).Add(x => x.Issued).Add(x => x.InStock).Add(x => x.ID).Add(x => x.Product.Name).Add(x => x.Product.ID).Add(x => x.Style.ID),
					x => x.Dimensions, Dimensions.ColumnsType.AllDimensions));

			// True only if at least one item was added; DropItems refreshes the page only then.
			bool added = false;
			foreach (var jobRequisitionItem in selected)
			{
				// Only items short of stock qualify: Qty 10 with InStock 4 and Issued 3 gives 10 >
				// 7, so it is added with the full Qty of 10, while Qty 7 would be skipped.
				if (jobRequisitionItem.Qty.IsEffectivelyGreaterThan(jobRequisitionItem.InStock + jobRequisitionItem.Issued))
				{
					//Dont add it if it exists in the list already
					if(!JobRequiItems.Any(x => x.JobRequiItem.ID == jobRequisitionItem.ID))
					{
						//Only add it if it was not allocated
						var poitem = new PurchaseOrderItem
						{
							Description = jobRequisitionItem.Product.Name,
							Qty = jobRequisitionItem.Qty,
						};
						// The ID is set before Synchronise copies the product from the requisition
						// item; the style below follows the same order.
						poitem.Product.ID = jobRequisitionItem.Product.ID;
						poitem.Product.Synchronise(jobRequisitionItem.Product);
						
						//Copy the Dimension Units from the Job Requi Item - for Dimension 2D
						poitem.Dimensions.CopyFrom(jobRequisitionItem.Dimensions, false);
						
						
						poitem.Style.ID = jobRequisitionItem.Style.ID;
						poitem.Style.Synchronise(jobRequisitionItem.Style);
						
						items.Add(poitem);

						// The link lets SaveJRIPOIs create an allocation on OK and blocks a second
						// drop of the same requisition item.
						JobRequiItems.Add(new JobRequiItemLinking( jobRequisitionItem, poitem ));

						added = true;
					}
				}
			}
			return added;
		}

		/// <summary>
		/// Holds the job required item link to the po allocation or po item
		/// </summary>
		private class JobRequiItemLinking
		{
			/// <summary>
			/// Each constructor sets exactly one of POAllocation or PurchaseOrderItem and leaves
			/// the other null.
			/// </summary>
			public JobRequisitionItem JobRequiItem { get; set; }
			public PurchaseOrderItemAllocation POAllocation { get; set; }
			public PurchaseOrderItem PurchaseOrderItem { get; set; }

			public JobRequiItemLinking(JobRequisitionItem jobRequiItem, PurchaseOrderItem purchaseOrderItem)
			{
				JobRequiItem = jobRequiItem;
				PurchaseOrderItem = purchaseOrderItem;
				POAllocation = null;
			}

			public JobRequiItemLinking(JobRequisitionItem jobRequiItem, PurchaseOrderItemAllocation poAllocation)
			{
				JobRequiItem = jobRequiItem;
				PurchaseOrderItem = null;
				POAllocation = poAllocation;
			}

		}
	}
}
