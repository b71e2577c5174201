/*
 * Lists the documents attached to one design (Setout) and lets the user open or supersede them.
 * The constructor hides link columns plus the columns DocumentEditor needs, and adds a view button
 * and a superseded tick column. Reload limits rows to Design, or returns None without one.
 * CreateItem and CanCreateItems tie new documents to a saved design.
 */
using System;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

namespace PrivaTor
{
    public class JobDesignDocumentGrid: DynamicDataGrid<SetoutDocument>
    {
        public JobDesignDocumentGrid()
        {
            HiddenColumns.Add(x => x.Document.ID);
            HiddenColumns.Add(x => x.Entity.ID);
            HiddenColumns.Add(x => x.Superceded);
            HiddenColumns.Add(x => x.Document.FileName);
            // Every column DocumentEditor reports as required is added as hidden, next to the link
            // columns above.
            foreach(var column in DocumentEditor.RequiredColumns<SetoutDocument>())
                HiddenColumns.Add(column);
            
            ActionColumns.Add(new DynamicImageColumn(DocumentImage, ViewDocument){Position = DynamicActionColumnPosition.Left});
            // The tick column shows the state of the Superceded date, and a click on it runs
            // SupercedeDocument.
            ActionColumns.Add(new DynamicTickColumn<SetoutDocument, DateTime>(x => x.Superceded, Lucide.check_circle, Lucide.circle_alert, Lucide.check_circle, SupercedeDocument));
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
            options.ImportData = false;
            options.ExportData = false;
        }

        public Setout? Design { get; set; } = null;

        public override SetoutDocument CreateItem()
        {
            var result = base.CreateItem();
            result.Entity.ID = Design?.ID ?? Guid.Empty;
            // With no Design, the link gets an empty ID and is synchronised against a blank
            // Setout.
            result.Entity.Synchronise(Design ?? new Setout());
            return result;
        }
        
        protected override void Reload(Filters<SetoutDocument> criteria, Columns<SetoutDocument> columns, ref SortOrder<SetoutDocument> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception?> action)
        {
            criteria.Add(Design is not null ? Filter<SetoutDocument>.Where(x=>x.Entity.ID).IsEqualTo(Design.ID) : new Filter<SetoutDocument>().None());
            base.Reload(criteria, columns, ref sort, token, action);
        }

        private ImageSource DocumentImage(CoreRow arg)
        {
            return PRS.Shared.Lucide.file_text;
        }
        
        /// <summary>
        /// Opens the document modally, with saving allowed only under CanSaveFactoryFloorDrawings.
        /// It returns false in every case, unlike SupercedeDocument, which returns true after
        /// saving.
        /// </summary>
        private bool ViewDocument(CoreRow? row)
        {
            if (row is null)
                return false;
            var document = row.ToObject<SetoutDocument>();
            var window = new DocumentEditor(document){SaveAllowed = Security.IsAllowed<CanSaveFactoryFloorDrawings>()};
            window.ShowDialog();
            return false;
        }

        private bool SupercedeDocument(CoreRow? arg)
        {
            if (arg is null)
                return false;
            
            var item = arg.ToObject<SetoutDocument>();
            // Toggles the flag. An empty date becomes the current time; any other value is reset
            // to DateTime.MinValue. The audit note then reads "Set" or "Cleared" according to the
            // new state.
            item.Superceded = item.Superceded.IsEmpty() ? DateTime.Now : DateTime.MinValue;
            Client.Save(item, $"{(item.Superceded.IsEmpty() ? "Cleared" : "Set")} Superceded Flag");
            return true;
        }

        protected override bool CanCreateItems()
        {
            // Creation is blocked when Design is null or still has an empty ID.
            return base.CanCreateItems() && (Design?.ID ?? Guid.Empty) != Guid.Empty;
        }
    }
}
