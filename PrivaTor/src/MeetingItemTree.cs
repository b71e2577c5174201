/*
 * Shows the items of one meeting as a tree in a grid with a single Title column, each row nested
 * under the row whose ID matches its Parent.ID. The Model property supplies the meeting: Reload
 * limits rows to it, and CreateItem writes its ID onto new items, so Model should be set before
 * data loads or items are created. A context-menu entry adds a child under the clicked node by
 * going through CanCreateItems, CreateItem and EditItems before refreshing.
 */
using System;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System.Linq;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.WPF;
using ObmeLor.Wpf;


namespace PrivaTor
{
    public class MeetingItemTree : DynamicDataGrid<MeetingItem>
    {
        protected override IDynamicGridUIComponent<MeetingItem> CreateUIComponent()
        {
            // Rows are keyed by ID and parented by Parent.ID, with Guid.Empty passed as the root
            // key value.
            DynamicGridTreeUIComponent<MeetingItem, Guid> component =
                new DynamicGridTreeUIComponent<MeetingItem, Guid>(x => x.ID, x => x.Parent.ID, Guid.Empty)
                {
                    Parent = this,
                    ShowHeader = false,
                    MaxRowHeight = 30,
                    ShowNumbers = true
                };
                
            component.OnContextMenuOpening += MeetingItemTree_OnContextMenuOpening;
            
            return component;
        }
        
        protected override DynamicGridColumns LoadColumns()
        {
            DynamicGridColumns result = new DynamicGridColumns();
            
            result.Add<MeetingItem>(x => x.Title, 0, "Title", "", Alignment.MiddleLeft);
                
            return result;
        }

        public MeetingModel Model { get; set; }

        private void MeetingItemTree_OnContextMenuOpening(CoreTreeNode<Guid> node, ContextMenu menu)
        {
            // No menu entry is added when no node was clicked or when the node's ID is
            // CoreUtils.FullGuid.
            if (node == null || node.ID == CoreUtils.FullGuid)
                return;

            if(Options.AddRows)
                menu.AddItem("Add Child Item", null, node, n =>
                {
                    if (!CanCreateItems())
                        return;
                    var item = CreateItem();
                    // The new item takes the clicked node's ID as its parent, which is what places
                    // it beneath that node.
                    item.Parent.ID = n.ID;
                    // Change notification and refresh happen only when the editor returns true;
                    // otherwise nothing more is done here.
                    if (EditItems(new[] { item }))
                    {
                        DoChanged();
                        Refresh();    
                    }
                });
        }

        protected override void Reload(Filters<MeetingItem> criteria, Columns<MeetingItem> columns, ref SortOrder<MeetingItem> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            if (Model != null)
            {
                // When Model is null, no meeting filter is added and the base reload runs with the
                // criteria as passed in.
                criteria.Add(Filter<MeetingItem>.Where(x => x.Meeting.ID).IsEqualTo(Model.ID));
            }
            
            base.Reload(criteria, columns, ref sort, token, action);
        }
        
        protected override bool CanCreateItems()
        {
            if (Model == null)
            {
                // This check matters because CreateItem reads Model.ID without testing Model for
                // null.
                MessageWindow.ShowMessage("Please select a meeting first!", "No meeting selected");
                return false;
            }
            
            return base.CanCreateItems();
        }
        
        public override MeetingItem CreateItem()
        {
            var result = base.CreateItem();
            // Model must be non-null here; CanCreateItems ensures that on the paths that call it
            // first.
            result.Meeting.ID = Model.ID;
            result.Title = "New Agenda Item";
            return result;
        }
    }
}
