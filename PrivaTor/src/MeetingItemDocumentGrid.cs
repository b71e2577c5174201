/*
 * Lists the documents attached to one meeting item, chosen through MeetingItemID, and lets the
 * user add, edit, delete and open them. The constructor hides the IDs, the file name and the
 * columns DocumentEditor requires, and adds an image action column that opens the row in a
 * DocumentEditor dialog. MeetingItemID must be set before creating items or reloading, because
 * both the new item's owner and the load filter come from it.
 */
using System;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using Syncfusion.UI.Xaml.Diagram;

using PRS.Shared;
using Selnoto.Classes;
using Syncfusion.Data;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.ScrollAxis;

using System.Threading;
using System.Windows.Media;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public class MeetingItemDocumentGrid: DynamicDataGrid<MeetingItemDocument>
    {

        public Guid MeetingItemID { get; set; }

        public MeetingItemDocumentGrid()
        {
            HiddenColumns.Add(x => x.Document.ID);
            HiddenColumns.Add(x => x.Entity.ID);
            HiddenColumns.Add(x => x.Document.FileName);

            // Adds each column DocumentEditor reports as required, alongside the IDs above, for
            // the row that ViewDocument turns back into a MeetingItemDocument.
            foreach(var column in DocumentEditor.RequiredColumns<MeetingItemDocument>())
                HiddenColumns.Add(column);

            ActionColumns.Add(new DynamicImageColumn(DocumentImage, ViewDocument)
            {
                Position = DynamicActionColumnPosition.Start
            });

        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Clearing after the base call drops whatever the base enabled, so only the four flags
            // set below apply.
            options.Clear();
            options.AddRows = true;
            options.DeleteRows = true;
            options.RecordCount = true;
            options.EditRows = true;
        }

        protected override DynamicGridColumns LoadColumns()
        {
            var result = new DynamicGridColumns<MeetingItemDocument>();

            result.Add(x => x.Document.FileName); 

            return result;
        }

        protected override bool CanCreateItems()
        {
            // With no meeting item chosen, creation is refused; otherwise the base rule decides.
            return MeetingItemID == Guid.Empty ? false : base.CanCreateItems();
        }

        public override MeetingItemDocument CreateItem()
        {
            if (MeetingItemID == Guid.Empty)
                throw new Exception("No Meeting Selected!");

            var result = base.CreateItem();

            // Links the new document to the current meeting item; the check above throws first if
            // none is set.
            result.Entity.ID = MeetingItemID;

            return result;
        }

        protected override void Reload(Filters<MeetingItemDocument> criteria, Columns<MeetingItemDocument> columns, ref SortOrder<MeetingItemDocument> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Appends a None filter when no meeting item is set, otherwise restricts rows to
            // documents whose Entity.ID equals MeetingItemID, before the base load runs.
            criteria.Add(MeetingItemID == Guid.Empty ? Filter.None<MeetingItemDocument>() : Filter<MeetingItemDocument>.Where(x => x.Entity.ID).IsEqualTo(MeetingItemID));
            base.Reload(criteria, columns, ref sort, token, action);
        }

        private ImageSource DocumentImage(CoreRow arg)
        {
            return Lucide.file_text;
        }

        private bool ViewDocument(CoreRow row)
        {

            if (row == null)
                return false;

            var _Doc = row.ToObject<MeetingItemDocument>();

            var DocumentViewer = new DocumentEditor(new IEntityDocument[]{ _Doc })
            {
                // Saving inside the viewer depends on the CanSaveFactoryFloorDrawings security
                // token.
                SaveAllowed = Security.IsAllowed<CanSaveFactoryFloorDrawings>()
            };

            DocumentViewer.ShowDialog();

            // Returns false whether or not anything was saved in the dialog.
            return false;
        }
    }
}
