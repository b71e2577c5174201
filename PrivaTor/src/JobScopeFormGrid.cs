/*
 * Lists the job forms that belong to one scope of the job passed to the constructor. Reload limits
 * the rows to Scope, and new rows cannot be added. In the editor, the scope link and the columns
 * beneath it are read-only.
 */
using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

using System;
using System.Linq;
using System.Threading;

namespace PrivaTor
{
    public class JobScopeFormGrid : DynamicEntityFormGrid<JobForm, Job, JobLink>, IJobScopeGrid
    {
        public JobScope? Scope { get; set; }

        public JobScopeFormGrid(Job job) : base(job)
        {

        }

        /// <summary>
        /// Recognises the JobScope link in editor column names.
        /// </summary>
        private readonly Column<JobForm> ScopeColumn = new(x => x.JobScope);

        protected override void CustomiseEditor(IDynamicEditorForm form, JobForm[] items, DynamicGridColumn column, BaseEditor editor)
        {
            base.CustomiseEditor(form, items, column, editor);
            // Matches the link column itself and any column nested under it, so none of the
            // scope's fields can be changed in the editor.
            if(ScopeColumn.IsEqualTo(column.ColumnName) || ScopeColumn.IsParentOf(column.ColumnName))
            {
                editor.Editable = Editable.ReadOnly;
            }
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Forms can be edited here but not added.
            options.AddRows = false;
        }

        protected override void Reload(Filters<JobForm> criteria, Columns<JobForm> columns, ref SortOrder<JobForm>? sort,
            CancellationToken token, Action<CoreTable, Exception>? action)
        {
            // No scope or an unsaved scope yields no rows.
            if (Scope is null || Scope.ID == Guid.Empty)
                criteria.Add(Filter.None<JobForm>());
            else
                criteria.Add(Filter<JobForm>.Where(x => x.JobScope.ID).IsEqualTo(Scope.ID));
            
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
