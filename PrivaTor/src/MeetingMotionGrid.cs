/*
 * Lists the motions across all items of one meeting, taken from Model.ID, with column selection as
 * the only grid option turned on.
 */
using System;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using PRS.Shared;


using Syncfusion.UI.Xaml.ScrollAxis;
using Syncfusion.Data;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.Configuration;

namespace PrivaTor
{
    public class MeetingMotionGrid: DynamicDataGrid<MeetingMotion>
    {
        
        public MeetingModel Model { get; set; }

        public MeetingMotionGrid():base()
        {
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options); 
            options.Clear();
            options.SelectColumns = true;
        }

        protected override void Reload(Filters<MeetingMotion> criteria, Columns<MeetingMotion> columns, ref SortOrder<MeetingMotion> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // A null Model or an empty Model.ID adds a None filter; otherwise motions match on
            // their item's meeting rather than on a single item.
            Filter<MeetingMotion> _criteria = Model == null || Model.ID == Guid.Empty ? new Filter<MeetingMotion>().None() : Filter<MeetingMotion>.Where(x => x.Item.Meeting.ID).IsEqualTo(Model.ID);
            criteria.Add(_criteria);
            base.Reload(criteria, columns, ref sort, token, action);
        }

    }
}
