/*
 * Shows the product mappings of one Job as a detail grid, and lets each row reach an approval
 * JobDocumentSet. Master must carry a non-empty ID before rows load or new items are allowed,
 * because every reload adds MasterDetailFilter. The row menu from BuildMenu either opens the
 * linked set in a JobDocumentSet grid found through GetDocumentSetGrid, or creates a new set in a
 * folder the user picks. After creating a set, the mapping is linked to it, saved, and the grid is
 * refreshed. DataModel exposes the selected rows, by ID, to data-model consumers.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Selnoto.Classes;
using System.Threading;
using System.Windows.Controls;
using PRS.Shared;
using ObmeLor.Clients;
namespace PrivaTor
{
    public class JobProductMappingsGrid : DynamicDataGrid<JobProductMapping>, IMasterDetailControl<Job, JobProductMapping>, IDataModelSource {
        
        public Job? Master { get; set; }
        
        /// <summary>
        /// A null Master or one with an empty ID gives a filter that matches nothing, so the grid
        /// shows no rows instead of every mapping.
        /// </summary>
        public Filter<JobProductMapping> MasterDetailFilter => (Master?.ID ?? System.Guid.Empty) != System.Guid.Empty ? FilterBuilder.IsEqualTo(Filter<JobProductMapping>.Where(x => x.Job.ID), Master!.ID)
            : new Filter<JobProductMapping>().None();
        
        protected override void Init()
        {
            base.Init();
            
            // These fields are not shown, but BuildMenu reads JobDocumentSet.ID, CreateDocumentSet
            // reads Code, and the image column works on Product.Image.
            HiddenColumns.Add(x => x.JobDocumentSet.ID);
            HiddenColumns.Add(x => x.Code);
            HiddenColumns.Add(x => x.Description);
            HiddenColumns.Add(x => x.Product.Image.ID);
            HiddenColumns.Add(x => x.Product.Image.FileName);
            
            ActionColumns.Add(new DynamicMenuColumn(BuildMenu));
            // The image column acts on the product's image, not on the mapping itself, and sits
            // left of the data columns.
            ActionColumns.Add(new DynamicImageManagerColumn<JobProductMapping>(this, x => x.Product.Image, true) { Position = DynamicActionColumnPosition.Left});
        }
        
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.SelectColumns = true;
        }
        
        public override DynamicGridColumns GenerateColumns()
        {
            var columns = new DynamicGridColumns<JobProductMapping>();
            
            columns.Add(x => x.Code, 150, "", "", Alignment.MiddleCenter);
            columns.Add(x => x.Description, 0, "", "", Alignment.MiddleLeft);
            columns.Add(x => x.Product.Code, 200, "Product Code", "", Alignment.MiddleCenter);
            columns.Add(x => x.JobDocumentSet.Description, 0, "Approval Document", "", Alignment.MiddleLeft);
            // These columns follow JobDocumentSet into CurrentMileStone to show the stage,
            // revision and status of the linked approval set.
            columns.Add(x => x.JobDocumentSet.CurrentMileStone.Type.Code, 100, "Stage", "", Alignment.MiddleCenter);
            columns.Add(x => x.JobDocumentSet.CurrentMileStone.Revision, 50, "Rev", "", Alignment.MiddleCenter);
            columns.Add(x => x.JobDocumentSet.CurrentMileStone.Status, 100, "Status", "", Alignment.MiddleCenter);
            return columns;
        }
        protected override void CustomiseEditor(IDynamicEditorForm form, JobProductMapping[] items, DynamicGridColumn column, BaseEditor editor)
        {
            base.CustomiseEditor(form, items, column, editor);
            // Only the editor for Product.ID is changed, and the user can add a new product from
            // the popup only with edit rights on Product.
            if (new Column<JobProductMapping>(x => x.Product.ID).IsEqualTo(column.ColumnName))
            {
                if (editor is CodePopupEditor editorControl)
                {
                    editorControl.CanAdd = Security.CanEdit<Product>();
                }
            }
        }
        
        /// <summary>
        /// A null row gets no items. A row with a linked set gets an Edit or View item, chosen by
        /// permission. An unlinked row gets Create only for users who can edit document sets.
        /// </summary>
        private void BuildMenu(DynamicMenuColumn column, CoreRow? row)
        {
            if (row != null)
            {
                var docSet = row.Get<JobProductMapping, Guid>(x => x.JobDocumentSet.ID, true);
                if (docSet != Guid.Empty)
                {
                    string name = Security.CanEdit<JobDocumentSet>() ? "Edit Document Set" : "View Document Set";
                    column.AddItem(name, Lucide.pencil_ruler, (_) => ViewDocumentSet(docSet));
                }
                else
                {
                    if (Security.CanEdit<JobDocumentSet>())
                    {
                        column.AddItem("Create Document Set", Lucide.pencil_ruler, (_) => CreateDocumentSet(row));
                    }
                }
            }
        }
        
        /// <summary>
        /// A registered grid subclass for JobDocumentSet is used when one exists, so its own editor
        /// setup applies; otherwise the plain generic grid is created.
        /// </summary>
        private static DynamicDataGrid<JobDocumentSet>? GetDocumentSetGrid()
        {
            Type? gridType = DynamicGridUtils.FindDynamicGrid(typeof(DynamicDataGrid<>), typeof(JobDocumentSet))
                                ?? typeof(DynamicDataGrid<JobDocumentSet>);
            return Activator.CreateInstance(gridType) as DynamicDataGrid<JobDocumentSet>;
        }
        
        private void ViewDocumentSet(Guid docSetID)
        {
            // The set is loaded again with the editor's columns plus ID. If it has been deleted
            // since the row loaded, FirstOrDefault returns null and the user is told.
            var columns = DynamicGridUtils.LoadEditorColumns<JobDocumentSet>(Columns.None<JobDocumentSet>().Add(x => x.ID));
            JobDocumentSet? docSet = Client.Query(FilterBuilder.IsEqualTo(Filter<JobDocumentSet>.Where(x => x.ID), docSetID), columns).ToObjects<JobDocumentSet>().FirstOrDefault();
            if (docSet == null)
            {
                MessageWindow.ShowMessage("Document set does not exist.", "Error");
                Logger.Send(LogType.Information, "", "Document set does not exist.");
                return;
            }
            
            var gridControl = GetDocumentSetGrid();
            // The result of EditItems is not used here, because this grid's own row does not
            // change when an existing set is edited.
            gridControl!.EditItems(new[] { docSet });
        }
        
        private void CreateDocumentSet(CoreRow row)
        {
            var folderSelectionDialog = new JobDocumentSetFolderSelectionDialog(Master);
            var result = folderSelectionDialog.ShowDialog();
            // A closed or cancelled dialog returns false or null, and both stop creation, so a set
            // is never made without a folder.
            if (result != true)
            {
                MessageWindow.ShowMessage("You need to select a folder to add this document set to.", "Folder required");
                return;
            }
            
            // A code of "A12" gives the description "A12 Approval". An empty code gives "
            // Approval", which Trim turns into "Approval".
            var code = row.Get<JobProductMapping, string>(x => x.Code, true);
            var docSet = new JobDocumentSet()
                             {
                                 Code = code,
                                 Description = $"{code} Approval".Trim(),
                             };
            docSet.Job.ID = Master!.ID;
            docSet.Folder.ID = folderSelectionDialog.SelectedFolder;
            var gridControl = GetDocumentSetGrid();
            // The mapping is linked only when the editor returns true. docSet.ID is read after the
            // edit, and Refresh reloads the rows so the menu and the milestone columns show the
            // new link.
            if (gridControl!.EditItems(new[] { docSet }))
            {
                var jobProductMapping = row.ToObject<JobProductMapping>();
                jobProductMapping.JobDocumentSet.ID = docSet.ID;
                Client.Save(jobProductMapping, "Attached to new JobDocumentSet");
                Refresh(false, true);
            }
        }
        
        /// <summary>
        /// Without a master ID, adding is turned off, since a new mapping would have no job to
        /// belong to.
        /// </summary>
        protected override bool CanCreateItems() => base.CanCreateItems() && (Master?.ID ?? System.Guid.Empty) != System.Guid.Empty;
        public override JobProductMapping CreateItem()
        {
            var item = base.CreateItem();
            item.Job.ID = Master?.ID ?? System.Guid.Empty;
            // When Master is null, the job reference is synchronised with an empty Job and its ID
            // stays Guid.Empty.
            item.Job.Synchronise(Master ?? new());
            return item;
        }

        protected override void Reload(Filters<JobProductMapping> criteria, Columns<JobProductMapping> columns, ref SortOrder<JobProductMapping> sort, CancellationToken token,
            Action<CoreTable, Exception?> action)
        {
            // The master filter is added to whatever criteria the base grid passes in, so every
            // load stays within the current job.
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }

        public string SectionName => "Job Product Mappings";

        public event DataModelUpdateEvent? OnUpdateDataModel;
        
        public DataModel DataModel(Selection selection)
        {
            // Only the IDs of the selected rows go into the model's filter. No selection gives an
            // empty InList.
            var ids = ExtractValues(x => x.ID, selection).ToArray();
            return new BaseDataModel<JobProductMapping>(FilterBuilder.InList(Filter<JobProductMapping>.Where(x => x.ID), ids));
        }
    }
}
