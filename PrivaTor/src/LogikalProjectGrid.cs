/*
 * Lists Logikal projects, optionally narrowed to one job. JobNumber serves two purposes: DoGet
 * passes it to the client as the filter, and LoadColumns uses it to decide whether the Job column
 * appears.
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
    public class LogikalProjectGrid : LogikalGrid<PrivaTor.Integrations.Logikal.LogikalProject>
    {
        public string JobNumber { get; set; }

        protected override void Init()
        {
            base.Init();
            this.HiddenColumns.Add(x => x.ID);
        }

        protected override ObmeLor.DynamicGrid.DynamicGridColumns LoadColumns()
        {
            DynamicGridColumns columns = new DynamicGridColumns();
        
            // For example, a null or "  " JobNumber gives three columns (Job, Name, Manager),
            // while any other value gives only Name and Manager.
            if (String.IsNullOrWhiteSpace(this.JobNumber))
                columns.Add<PrivaTor.Integrations.Logikal.LogikalProject>(x => x.JobNumber, width: 60, caption: "Job", format: "", alignment: ObmeLor.Core.Alignment.MiddleCenter);

            columns.Add<PrivaTor.Integrations.Logikal.LogikalProject>(x => x.Title, width: 0, caption: "Name", format: "", alignment: ObmeLor.Core.Alignment.MiddleLeft);
            columns.Add<PrivaTor.Integrations.Logikal.LogikalProject>(x => x.PersonInCharge, width: 120, caption: "Manager", format: "", alignment: ObmeLor.Core.Alignment.MiddleLeft);

            return columns;
        }

        protected override void DoGet()
        {
            this.Items = new List<PrivaTor.Integrations.Logikal.LogikalProject>();

            // Unlike the phase and elevation grids, this grid sends the request even when
            // JobNumber is blank. How that value is treated is left to GetProjects.
            LogikalClient.Instance.GetProjects(this.JobNumber)
                .Always(this.NotifyResponseReceived)
                .Success<LogikalProjectsResponse<PrivaTor.Integrations.Logikal.LogikalProject>>(p =>
            {
                this.Items = p.Projects.ToList();
            });
        }
    }
}
