/*
 * Presents job document folders as a tree with an added "All Folders" node at the top. Any folder
 * whose parent ID is empty is moved under that node. It also defines a tag repository whose shells
 * map each tag's job ID, description and type.
 */
using ObmeLor.Avalonia;
using Selnoto.Classes;
using ObmeLor.Core;
using System;
using System.Linq;

namespace PRS.Avalonia
{
    public class JobDocumentFolderModel : CoreRepository<JobDocumentFolderModel, JobDocumentFolderShell, JobDocumentSetFolder>
    {
        public JobDocumentFolderModel(IModelHost host, Func<Filter<JobDocumentSetFolder>> filter, Func<string>? filename = null) : base(host, filter, filename)
        {
        }

        /// <summary>
        /// Keyed by folder ID, with Guid.Empty as the root key.
        /// </summary>
        public CoreTreeNodes<Guid> DocumentFolders { get; private set; }

        protected override void Initialize()
        {
            base.Initialize();

            // Created here so AfterLoad can always read Nodes without a null check.
            DocumentFolders = new CoreTreeNodes<Guid>(Guid.Empty);
        }

        protected override void AfterLoad(MultiQuery query)
        {
            base.AfterLoad(query);
            // A reload would otherwise add the same nodes to the existing tree a second time.
            if (DocumentFolders.Nodes.Count > 0)
            {
                // clear folders if we already have some
                DocumentFolders = new CoreTreeNodes<Guid>(Guid.Empty);
            }
            var folderTable = query.Get<JobDocumentSetFolder>();
            // typically we query all folders and set the parent of the top level ones to 'full guid'
            // set all 'empty parent id' folders to have full guid.
            foreach(var row in folderTable.Rows.Where(r => r.Get<JobDocumentSetFolder, Guid>(c => c.Parent.ID) == Guid.Empty))
            {
                row.Set<JobDocumentSetFolder, Guid>(c => c.Parent.ID, CoreUtils.FullGuid);
            }
            var newRow = folderTable.NewRow(false);
            newRow.Set<JobDocumentSetFolder, Guid>(c => c.ID, CoreUtils.FullGuid);
            // The synthetic root's parent is Guid.Empty, matching the tree's root key, so it
            // becomes the single top-level node.
            newRow.Set<JobDocumentSetFolder, Guid>(c => c.Parent.ID, Guid.Empty);
            newRow.Set<JobDocumentSetFolder, string>(c => c.Name, "All Folders");
            folderTable.Rows.Add(newRow);
            // Built from the ID and Parent.ID columns, so both must be in the queried columns,
            // which the shell's column map supplies.
            DocumentFolders.Load<JobDocumentSetFolder>(folderTable, x => x.ID, y => y.Parent.ID);
        }
    }

    public class JobDocumentFolderShell : Shell<JobDocumentFolderModel, JobDocumentSetFolder>
    {
        public Guid ParentID => Get<Guid>("ParentID");
        public string Name => Get<string>("Name");

        protected override void ConfigureColumns(ShellColumns<JobDocumentFolderModel, JobDocumentSetFolder> columns)
        {
            columns.Map(nameof(ParentID), x => x.Parent.ID)
                .Map(nameof(Name), x => x.Name);
        }
    }

    public class JobDocumentSetTagModel : CoreRepository<JobDocumentSetTagModel, JobDocumentSetTagShell, JobDocumentSetTag>
    {
        public JobDocumentSetTagModel(IModelHost host, Func<Filter<JobDocumentSetTag>> filter) :
            base(host, filter)
        {}
    }

    public class JobDocumentSetTagShell : Shell<JobDocumentSetTagModel, JobDocumentSetTag>
    {
        public Guid JobID => Get<Guid>("JobID");
        public string Description => Get<string>("Description");
        public JobDocumentSetTagType Type => Get<JobDocumentSetTagType>("Type");
        protected override void ConfigureColumns(ShellColumns<JobDocumentSetTagModel, JobDocumentSetTag> columns)
        {
            columns.Map("JobID", x => x.Job.ID)
                .Map("Description", x => x.Description)
                .Map("Type", x => x.Type);
        }
    }
}
