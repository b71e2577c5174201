/*
 * Shows the styles attached to one Job as a detail grid, and links each style row to an approval
 * JobDocumentSet. Rows are loaded, and new items allowed, only while Master has a non-empty ID,
 * since Reload always adds MasterDetailFilter. From the row menu built by BuildMenu, the user
 * edits or views a linked set, or creates one in a chosen folder. The new set is named after the
 * style code, and the style row is saved with its ID and then refreshed. DataModel builds a model
 * from the IDs of the selected rows.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using Selnoto.Classes;
using System.Threading;
using PRS.Shared;
using ObmeLor.Wpf;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;
namespace PrivaTor
{
    public class JobProductStylesGrid : DynamicDataGrid<JobStyle>, IMasterDetailControl<Job, JobStyle>, IDataModelSource
    {
        
        public Job? Master { get; set; }
        
        /// <summary>
        /// An unset Master, or one with an empty ID, yields a None filter, so no styles load rather
        /// than every style.
        /// </summary>
        public Filter<JobStyle> MasterDetailFilter => (Master?.ID ?? System.Guid.Empty) != System.Guid.Empty ? FilterBuilder.IsEqualTo(Filter<JobStyle>.Where(x => x.Job.ID), Master!.ID)
            : new Filter<JobStyle>().None();

        protected override void Init()
        {
            base.Init();
            
            // These stay out of view but are read from the row: JobDocumentSet.ID by BuildMenu,
            // Style.Code by CreateDocumentSet, and Style.Image by the image column.
            HiddenColumns.Add(x => x.JobDocumentSet.ID);
            HiddenColumns.Add(x => x.Style.Code);
            HiddenColumns.Add(x => x.Style.Description);
            HiddenColumns.Add(x => x.Style.Image.ID);
            HiddenColumns.Add(x => x.Style.Image.FileName);
            
            ActionColumns.Add(new DynamicMenuColumn(BuildMenu));
            // Images are managed on the linked Style rather than on the JobStyle row.
            ActionColumns.Add(new DynamicImageManagerColumn<JobStyle>(this, x => x.Style.Image, true) { Position = DynamicActionColumnPosition.Left});
        }
        
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.SelectColumns = true;
        }
        
        public override DynamicGridColumns GenerateColumns()
        {
            var columns = new DynamicGridColumns<JobStyle>();
            
            // The style's own code and description fill the first two columns. The rest show the
            // linked set's description and its current milestone's stage, revision and status.
            columns.Add(x => x.Style.Code, 150, "", "", Alignment.MiddleCenter);
            columns.Add(x => x.Style.Description, 0, "", "", Alignment.MiddleLeft);
            columns.Add(x => x.JobDocumentSet.Description, 0, "Approval Document", "", Alignment.MiddleLeft);
            columns.Add(x => x.JobDocumentSet.CurrentMileStone.Type.Code, 100, "Stage", "", Alignment.MiddleCenter);
            columns.Add(x => x.JobDocumentSet.CurrentMileStone.Revision, 50, "Rev", "", Alignment.MiddleCenter);
            columns.Add(x => x.JobDocumentSet.CurrentMileStone.Status, 100, "Status", "", Alignment.MiddleCenter);
            return columns;
        }

        private void BuildMenu(DynamicMenuColumn column, CoreRow? row)
        {
            if (row != null)
            {
                // Guid.Empty here means no set is linked yet, which leads to the create branch.
                var docSet = row.Get<JobStyle, Guid>(x => x.JobDocumentSet.ID, true);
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
        /// Any registered subclass grid for JobDocumentSet is preferred, so its customised editor
        /// is used; otherwise the base generic grid is built.
        /// </summary>
        private static DynamicDataGrid<JobDocumentSet>? GetDocumentSetGrid()
        {
            Type? gridType = DynamicGridUtils.FindDynamicGrid(typeof(DynamicDataGrid<>), typeof(JobDocumentSet))
                                ?? typeof(DynamicDataGrid<JobDocumentSet>);
            return Activator.CreateInstance(gridType) as DynamicDataGrid<JobDocumentSet>;
        }
        
        private void ViewDocumentSet(Guid docSetID)
        {
            var columns = DynamicGridUtils.LoadEditorColumns<JobDocumentSet>(Columns.None<JobDocumentSet>().Add(x => x.ID));
            // The set is fetched again by ID with the editor's columns. A missing set shows an
            // error and is logged, and no editor opens.
            JobDocumentSet? docSet = Client.Query(FilterBuilder.IsEqualTo(Filter<JobDocumentSet>.Where(x => x.ID), docSetID), columns).ToObjects<JobDocumentSet>().FirstOrDefault();
            if (docSet == null)
            {
                MessageWindow.ShowMessage("Document set does not exist.", "Error");
                Logger.Send(LogType.Information, "", "Document set does not exist.");
                return;
            }
            
            var gridControl = GetDocumentSetGrid();
            gridControl!.EditItems(new[] { docSet });
        }
        
        private void CreateDocumentSet(CoreRow row)
        {
            var folderSelectionDialog = new JobDocumentSetFolderSelectionDialog(Master);
            var result = folderSelectionDialog.ShowDialog();
            // Only an explicit true from the dialog goes on; cancelling or closing shows the
            // folder-required message.
            if (result != true)
            {
                MessageWindow.ShowMessage("You need to select a folder to add this document set to.", "Folder required");
                return;
            }
            
            // The style's code names the set: "S-01" gives "S-01 Approval", and an empty code ends
            // up as just "Approval" after Trim.
            var code = row.Get<JobStyle, string>(x => x.Style.Code, true);
            var docSet = new JobDocumentSet()
                             {
                                 Code = code,
                                 Description = $"{code} Approval".Trim(),
                             };
            // The new set belongs to the master job and to the folder picked in the dialog before
            // the editor opens.
            docSet.Job.ID = Master!.ID;
            docSet.Folder.ID = folderSelectionDialog.SelectedFolder;
            var gridControl = GetDocumentSetGrid();
            // Nothing is saved on the style unless the editor reports success. docSet.ID is read
            // after the edit.
            if (gridControl!.EditItems(new[] { docSet }))
            {
                var style = row.ToObject<JobStyle>();
                style.JobDocumentSet.ID = docSet.ID;
                Client.Save(style, "Attached to new JobDocumentSet");
                // The reload makes the menu switch to Edit or View and fills the milestone columns
                // for this row.
                Refresh(false, true);
            }
        }


        public string SectionName => "Job Product Styles";

        public event DataModelUpdateEvent? OnUpdateDataModel;
        
        /// <summary>
        /// Adding stays off until a master with a real ID is set.
        /// </summary>
        protected override bool CanCreateItems() => base.CanCreateItems() && (Master?.ID ?? System.Guid.Empty) != System.Guid.Empty;
        public override JobStyle CreateItem()
        {
            var item = base.CreateItem();
            // A new style takes the master's ID, or Guid.Empty when there is none, and its job
            // reference is synchronised with Master or an empty Job.
            item.Job.ID = Master?.ID ?? System.Guid.Empty;
            item.Job.Synchronise(Master ?? new());
            return item;
        }
        
        public DataModel DataModel(Selection selection)
        {
            var ids = ExtractValues(x => x.ID, selection).ToArray();
            // The model covers just the selected rows, matched by ID through InList.
            return new BaseDataModel<JobStyle>(FilterBuilder.InList(Filter<JobStyle>.Where(x => x.ID), ids));
        }

        protected override void Reload(Filters<JobStyle> criteria, Columns<JobStyle> columns, ref SortOrder<JobStyle> sort, CancellationToken token,
            Action<CoreTable, Exception?> action)
        {
            // Every reload is narrowed to the current master by adding this filter to the incoming
            // criteria.
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
