/*
 * Exposes the leave request grid itself as a panel, so it can be hosted on its own. Selection is
 * reported under the entity name. The data model filters on the selected IDs. Refresh and Setup
 * both call the grid's two-flag refresh, with the flag values swapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Wpf;
namespace PrivaTor
{
    public class LeaveRequests : LeaveRequestGrid, IPanel<LeaveRequest>
    {
        public bool IsReady { get; set; }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public Dictionary<string, object[]> Selected()
        {
            // Returns a single entry whose key is the entity name and whose value is the currently
            // selected rows.
            return new Dictionary<string, object[]>()
            {
                {CoreUtils.EntityName(typeof(LeaveRequest)), SelectedRows},
            };
        }

        public void CreateToolbarButtons(IPanelHost host)
        {

        }

        public string SectionName => "Leave Requests Grid";

        public DataModel DataModel(Selection selection)
        {
            var IDs = ExtractValues(x => x.ID, selection).ToArray();
            return new LeaveRequestDataModel(
                FilterBuilder.InList(Filter<LeaveRequest>.Where(x => x.ID), IDs)
            );
        }

        public void Refresh()
        {
            Refresh(false, true);
        }

        public void Setup()
        {
            Refresh(true, false);
        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {

        }

        public void Heartbeat(TimeSpan time)
        {

        }
    }
}
