/*
 * Lists picking list items for a single job scope, which is set through the Scope property before
 * a reload; rows cannot be added here.
 */
using System;
using System.Data.Common;

using System.Windows;
using System.Windows.Controls;
using System.Threading;

using Syncfusion.Windows.Tools.Controls;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Selnoto.Classes;
using System.Security.AccessControl;

namespace PrivaTor
{
    public class JobScopeRequisitionItemGrid : DynamicDataGrid<PickingListItem>, IJobScopeGrid
    {
        public JobScope Scope { get; set; }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.AddRows = false;
        }

        protected override void Reload(Filters<PickingListItem> criteria, Columns<PickingListItem> columns,
            ref SortOrder<PickingListItem> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // A missing scope, or one with an empty ID, uses Filter.None rather than a filter on
            // an empty scope ID, and otherwise only items whose JobScope.ID matches are loaded.
            if (Scope == null || Scope.ID == Guid.Empty)
            {
                criteria.Add(Filter.None<PickingListItem>());
            }
            else
            {
                criteria.Add(
                    new Filter<PickingListItem>(x => x.JobScope.ID).IsEqualTo(Scope.ID)
                );
            }
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
