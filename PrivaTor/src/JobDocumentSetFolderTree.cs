/*
 * Shows one job's document-set folders as a tree in a grid, and adds a synthetic "All Items" root
 * row whose ID is CoreUtils.FullGuid. The tree component builds the hierarchy from each row's ID
 * and Parent.ID. Reload limits the query to the Master job through MasterDetailFilter and inserts
 * the root row into every loaded table. Loading, editing, saving, deleting and the context menu
 * each check for FullGuid, so the root row is never edited, saved or deleted like a stored folder.
 * Master must be set before items are created, because CreateItem reads Master.ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using Selnoto.Classes;
using ObmeLor.Clients;
using System.Windows.Controls;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class JobDocumentSetFolderTree : DynamicDataGrid<JobDocumentSetFolder>, IMasterDetailControl<Job, JobDocumentSetFolder>
    {
        /// <summary>
        /// Backing field for the UIComponent property, which creates it on first access;
        /// CreateUIComponent and GetChildFolders therefore share one instance.
        /// </summary>
        private DynamicGridTreeUIComponent<JobDocumentSetFolder, Guid> _uiComponent;
        
        public Job Master { get; set; }
        public Filter<JobDocumentSetFolder> MasterDetailFilter
        {
            get
            {
                // With no Master, or a Master whose ID is empty, the filter matches nothing, so no
                // folders load instead of every job's folders.
                if((Master?.ID ?? Guid.Empty) != Guid.Empty)
                    return Filter<JobDocumentSetFolder>.Where(x => x.Job.ID).IsEqualTo(Master.ID);
                return new Filter<JobDocumentSetFolder>().None();
            }
        }

        public JobDocumentSetFolderTree() : base()
        {
            HiddenColumns.Add(x => x.Documents);
        }

        /// <summary>
        /// When true, Reload inserts the FullGuid root row.
        /// </summary>
        public bool HasAllItems { get; set; } = true;

        DynamicGridTreeUIComponent<JobDocumentSetFolder, Guid> UIComponent
        {
            get
            {
                if (_uiComponent == null)
                {
                    // Rows are linked by ID and Parent.ID, with Guid.Empty passed as the root
                    // parent value; the inserted root row uses Guid.Empty as its parent.
                    _uiComponent = new DynamicGridTreeUIComponent<JobDocumentSetFolder, Guid>(
                        x => x.ID,
                        x => x.Parent.ID,
                        Guid.Empty)
                    {
                        Parent = this,
                        MaxRowHeight = 30,
                        ShowHeader = false
                    };
                    // The handler is attached only once, because this block runs only while
                    // _uiComponent is still null.
                    _uiComponent.OnContextMenuOpening += JobDocumentSetFolderTree_OnContextMenuOpening;
                }
                return _uiComponent;
            }
        }

        protected override IDynamicGridUIComponent<JobDocumentSetFolder> CreateUIComponent()
        {
            return UIComponent;
        }

        protected override DynamicGridColumns LoadColumns()
        {
            var Columns = new DynamicGridColumns<JobDocumentSetFolder>();
            Columns.Add(x => x.Name, 0, "Name", "", Alignment.MiddleLeft);
            return Columns;
        }

        public IEnumerable<CoreRow> GetChildFolders(Guid folderID)
        {
            return UIComponent.GetChildren(folderID);
        }

        private void JobDocumentSetFolderTree_OnContextMenuOpening(CoreTreeNode<Guid> node, ContextMenu menu)
        {
            if (node != null)
            {
                // The synthetic root row offers no "Add Child Folder" item.
                if (node.ID != CoreUtils.FullGuid)
                {
                    if (Options.AddRows)
                    {
                        WPFUtils.AddItem(menu, "Add Child Folder", null, node, (n) =>
                        {
                            var folder = CreateItem();
                            // The new folder becomes a child of the clicked node; the grid is
                            // marked changed and refreshed only if the editor returns true.
                            folder.Parent.ID = n.ID;
                            if (EditItems(new JobDocumentSetFolder[] { folder }, null))
                            {
                                DoChanged();
                                Refresh(false, true);
                            }
                        });
                    }
                }
            }
        }

        protected override void Reload(Filters<JobDocumentSetFolder> criteria, Columns<JobDocumentSetFolder> columns, ref SortOrder<JobDocumentSetFolder> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The Master filter is added to the caller's criteria before every load.
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, (table, exception) =>
            {
                // When we reload the table, we add a row for the ROOT folder
                // With ID = FFFF-FFFF... There will only ever be one row with this
                // ID in the table, because we create it here only!
                if (table != null && HasAllItems)
                {
                    var row = table.NewRow();
                    row.Set<JobDocumentSetFolder, Guid>(x => x.ID, CoreUtils.FullGuid);
                    row.Set<JobDocumentSetFolder, Guid>(x => x.Parent.ID, Guid.Empty);
                    row.Set<JobDocumentSetFolder, string>(x => x.Name, "All Items");
                    // Documents = int.MaxValue makes the root row fail the not-empty test in
                    // CanDeleteItems too.
                    row.Set<JobDocumentSetFolder, int>(x => x.Documents, int.MaxValue);
                    // Inserting at index 0 puts the root row first, ahead of the loaded folders.
                    table.Rows.Insert(0, row);
                }
                // The caller's callback still runs when the table is null or an exception
                // occurred; the root row is simply not added.
                action(table, exception);
            });
        }

        /// <summary>
        /// Don't allow creation of items with no Job assigned.
        /// </summary>
        protected override bool CanCreateItems()
        {
            // This is the same no-job test as MasterDetailFilter.
            if ((Master?.ID ?? Guid.Empty) == Guid.Empty)
            {
                MessageWindow.ShowMessage("Please Select a Job First!", "No job selected");
                return false;
            }

            return base.CanCreateItems();
        }

        public override JobDocumentSetFolder CreateItem()
        {
            var newFolder = base.CreateItem();
            // Master is read without a null check, so it must be set before this is called.
            newFolder.Job.ID = Master.ID;
            newFolder.Job.Synchronise(Master);
            newFolder.Name = "New Folder";
            return newFolder;
        }

        public override JobDocumentSetFolder LoadItem(CoreRow row)
        {
            // We need to handle the root node specially
            if (row.Get<JobDocumentSetFolder, Guid>(x => x.ID) == CoreUtils.FullGuid)
            {
                // No stored folder has the FullGuid ID, so the object is built directly from the
                // row's values.
                return row.ToObject<JobDocumentSetFolder>();
            }
            else
                return base.LoadItem(row);
        }

        public override JobDocumentSetFolder[] LoadItems(IList<CoreRow> rows)
        {
            // If the rows include the root row, only the root object is returned and the rest are
            // dropped; for example, rows [root, A, B] give a one-element array.
            var FullRow = rows.FirstOrDefault(x => x.Get((JobDocumentSetFolder x) => x.ID) == CoreUtils.FullGuid);
            if (FullRow != null)
                return new JobDocumentSetFolder[] { FullRow.ToObject<JobDocumentSetFolder>() };
            return base.LoadItems(rows);
        }

        public override bool EditItems(JobDocumentSetFolder[] items, Func<Type, CoreTable> PageDataHandler = null, bool PreloadPages = false)
        {
            // One root item in the batch refuses the whole edit, and the false result keeps the
            // Add Child Folder handler from refreshing.
            if (items.Any(x => x.ID == CoreUtils.FullGuid))
            {
                MessageWindow.ShowMessage("This item cannot be edited.", "Cannot edit");
                return false;
            }
            return base.EditItems(items, PageDataHandler, PreloadPages);
        }

        // Save THIS FOLDER ONLY.
        public override void SaveItem(JobDocumentSetFolder folder)
        {
            // The root row is skipped silently; every other folder is saved with the note "Edited
            // by User".
            if (folder.ID != CoreUtils.FullGuid)
                Client.Save(folder, "Edited by User");
        }
        
        // Override CanDeleteItems to block deletion of the "FullGuid" row
        protected override bool CanDeleteItems(params CoreRow[] rows)
        {
            // Either check blocks the whole delete; selecting two folders where one holds 3
            // documents deletes neither.
            if (rows.Any(x => x.Get((JobDocumentSetFolder f) => f.ID) == CoreUtils.FullGuid))
            {
                MessageWindow.ShowMessage("This folder cannot be deleted.", "Cannot delete");
                return false;
            }
            if (rows.Any(x => x.Get((JobDocumentSetFolder f) => f.Documents) > 0))
            {
                MessageWindow.ShowMessage("This folder is not empty, and cannot be deleted!", "Folder not empty");
                return false;
            }
            return base.CanDeleteItems();
        }
    }
}
