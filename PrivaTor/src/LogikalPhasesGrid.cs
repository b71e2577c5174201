/*
 * Shows the phases of one project as a single-column list, with the ID column hidden. DoGet
 * empties the items. When ProjectID is set, it fetches phases through the shared Logikal client,
 * and on success it replaces the items. Every response, successful or not, is passed on through
 * NotifyResponseReceived.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Integration.Logikal;
using System.Linq;
using ObmeLor.Clients;

namespace PrivaTor
{
    public class LogikalPhasesGrid : LogikalGrid<PrivaTor.Integrations.Logikal.LogikalPhase>
    {
        public Guid ProjectID { get; set; }

        protected override void Init()
        {
            base.Init();
            this.HiddenColumns.Add(x => x.ID);
        }

        protected override ObmeLor.DynamicGrid.DynamicGridColumns LoadColumns()
        {
            DynamicGridColumns columns = new DynamicGridColumns();
        
            // Phase Title is the only visible column, captioned Phases and given width 0.
            columns.Add<PrivaTor.Integrations.Logikal.LogikalPhase>(x => x.Title, width: 0, caption: "Phases", format: "", alignment: ObmeLor.Core.Alignment.MiddleLeft);
        
            return columns;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            
            // These match what the base LogikalGrid sets after clearing the options.
            options.FilterRows = true;
            options.HideDatabaseFilters = true;
        }

        protected override void DoGet()
        {
            this.Items = new List<PrivaTor.Integrations.Logikal.LogikalPhase>();

            // An empty ProjectID leaves the list empty and sends no request.
            if(this.ProjectID != Guid.Empty)
            {
                    LogikalClient.Instance.GetPhases(this.ProjectID)
                        .Always(this.NotifyResponseReceived)
                        .Success<LogikalPhasesResponse<PrivaTor.Integrations.Logikal.LogikalPhase>>(p =>
                    {
                        this.Items = p.Phases.ToList();
                    });
            }
        }

    }
}
