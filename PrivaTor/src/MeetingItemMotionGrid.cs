/*
 * Lists the motions of one meeting item, chosen through MeetingItemID, with add, edit, delete and
 * column selection enabled plus a Show Votes button. Creation and loading both key on
 * MeetingItemID: while it is Guid.Empty, creation is refused and CreateItem throws, and the load
 * adds a None filter.
 */
using System;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using PRS.Shared;

using SW = System.Windows;
using SWC = System.Windows.Controls;
using SWML = System.Windows.Media;
using SWF = System.Windows.Forms;

using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;
using Selnoto.Classes;
using System.Windows;
using System.Threading;

namespace PrivaTor
{
    public class MeetingItemMotionGrid : DynamicDataGrid<MeetingMotion>
    {

        public Guid MeetingItemID
        {
            get; set;
        }

        public MeetingItemMotionGrid() : base()
        {
            AddButton("Show Votes", null, ShowVotes);
        }

        private bool ShowVotes(SWC.Button arg1, CoreRow[] arg2)
        {
            SWF.MessageBox.Show("Not Implemented");
            return false;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            // Resets the options the base set, so only the five flags below apply.
            options.Clear();

            options.AddRows = true;
            options.EditRows = true;
            options.DeleteRows = true;
            options.RecordCount = true;

            options.SelectColumns = true;

        }

        protected override bool CanCreateItems()
        {
            // Refuses creation for an empty MeetingItemID; CreateItem below throws in that same
            // case.
            return MeetingItemID == Guid.Empty ? false : base.CanCreateItems();
        }

        public override MeetingMotion CreateItem()
        {
            if (MeetingItemID == Guid.Empty)
                throw new Exception("No Meeting Selected!");

            var result = base.CreateItem();
            // Attaches the new motion to the current item through Item.ID.
            result.Item.ID = MeetingItemID;

            return result;
        }

        protected override void Reload(Filters<MeetingMotion> criteria, Columns<MeetingMotion> columns, ref SortOrder<MeetingMotion> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Motions match on Item.ID here, unlike MeetingMotionGrid, which matches on the item's
            // meeting.
            criteria.Add(MeetingItemID == Guid.Empty ? Filter.None<MeetingMotion>() : Filter<MeetingMotion>.Where(x => x.Item.ID).IsEqualTo(MeetingItemID));
            base.Reload(criteria, columns, ref sort, token, action);

        }

    }

}
