/*
 * Lists the documents attached to the items of the meeting held in Model, with the document ID and
 * file name kept as hidden columns. Reload limits rows to that meeting and loads nothing while no
 * meeting is set or its ID is empty.
 */
using System;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class MeetingDocumentGrid : DynamicDataGrid<MeetingItemDocument>
    {
        public MeetingModel? Model { get; set; }
        public MeetingDocumentGrid() : base()
        {
            HiddenColumns.Add(x => x.Document.ID);
            HiddenColumns.Add(x => x.Document.FileName);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            // The options are cleared and none are set back, unlike the other meeting grids, which
            // turn adding and deleting on.
            options.Clear();
        }

        protected override void Reload(Filters<MeetingItemDocument> criteria, Columns<MeetingItemDocument> columns, ref SortOrder<MeetingItemDocument> sort, CancellationToken token, Action<CoreTable?, Exception?> action)
        {
            Filter<MeetingItemDocument> f = Model is null || Model.ID == Guid.Empty
                ? new Filter<MeetingItemDocument>().None()
                : Filter<MeetingItemDocument>.Where(x => x.Entity.Meeting.ID).IsEqualTo(Model.ID);

            criteria.Add(f);

            base.Reload(criteria, columns, ref sort, token, action);
        }
        
    }
}
