/*
 * Shows the elevation summaries for one project and phase in a multi-select grid with the ID
 * column hidden. DoGet clears the items first. Only when a project is set does it ask the shared
 * Logikal client for summaries, and on success it replaces the items.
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
    public class LogikalElevationGrid : LogikalGrid<PrivaTor.Integrations.Logikal.LogikalElevationSummary>
    {
        public Guid ProjectID { get; set; }
        public string Phase { get; set; }

        protected override void Init()
        {
            base.Init();
            this.HiddenColumns.Add(x => x.ID);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            
            options.MultiSelect = true;
        }

        protected override void DoGet()
        {
            this.Items = new List<PrivaTor.Integrations.Logikal.LogikalElevationSummary>();

            // With no project set, the grid stays empty, no request is made and ResponseReceived
            // is not raised.
            if(this.ProjectID != Guid.Empty)
            {
                LogikalClient.Instance.GetElevationSummaries(this.ProjectID, this.Phase)
                    .Always(this.NotifyResponseReceived)
                    .Success<LogikalElevationSummaryResponse<PrivaTor.Integrations.Logikal.LogikalElevationSummary>>(p =>
                {
                    // Phase is passed to the client as it stands.
                    this.Items = p.Elevations.ToList();
                });
            }
        }

    }
}
