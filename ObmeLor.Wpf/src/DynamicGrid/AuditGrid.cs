/*
 * Shows the audit trail records for one entity in a dynamic grid. Each reload adds a filter on the
 * stored entity ID and forces newest-first order by timestamp, then the base grid loads the rows.
 * Reconfiguring turns on the record count, row editing and column selection.
 */
using ObmeLor.Core;

using Syncfusion.Windows.Shared;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace ObmeLor.DynamicGrid
{
    class AuditGrid  : DynamicDataGrid<AuditTrail>
    {
        public AuditGrid(Guid entityid) : base()
        {
            EntityID = entityid;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.EditRows = true;
            options.SelectColumns = true;
        }

        public Guid EntityID { get; set; }
        protected override void Reload(Filters<AuditTrail> criteria, Columns<AuditTrail> columns, ref SortOrder<AuditTrail> sort, CancellationToken token, Action<CoreTable?, Exception?> action)
        {
            criteria.Add(FilterBuilder.IsEqualTo<AuditTrail, Guid>(Filter<AuditTrail>.Where<Guid>(x => x.EntityID),EntityID));
            // This replaces the incoming sort rather than merging with it, so any other sort order
            // is dropped on every reload.
            sort = new SortOrder<AuditTrail>(x => x.Timestamp, SortDirection.Descending);
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
