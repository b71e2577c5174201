/*
 * Shows the kanban tasks of the job scope set through Scope, with adding rows turned off.
 */
using System;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class JobScopeKanbanGrid : DynamicDataGrid<Kanban>, IJobScopeGrid
    {
        public JobScope Scope { get; set; }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.AddRows = false;
        }

        protected override void Reload(Filters<Kanban> criteria, Columns<Kanban> columns, ref SortOrder<Kanban>? sort, CancellationToken token, Action<CoreTable?, Exception?> action)
        {
            // With no scope, or one whose ID is Guid.Empty, the None filter keeps the grid empty
            // instead of listing every kanban.
            if (Scope is null || Scope.ID == Guid.Empty)
            {
                criteria.Add(Filter.None<Kanban>());
            }
            else
            {
                criteria.Add(Filter<Kanban>.Where(x => x.JobScope.ID).IsEqualTo(Scope.ID));
            }
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
