/*
 * Lists the assignments of one master job and creates new ones already linked to that job. Reload
 * adds the master filter, and CanCreateItems requires a master with a non-empty ID. The same
 * filter backs the data model, so the model covers the same assignments as the grid.
 */
using System;
using System.Linq;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using System.Threading;

namespace PrivaTor
{
    public class JobAssignmentGrid: DynamicDataGrid<Assignment>, IMasterDetailControl<Job,Assignment>, IDataModelSource
    {

        public Job Master { get; set; }

        /// <summary>
        /// Without a saved master, Filter.None() is used instead of a job match.
        /// </summary>
        public Filter<Assignment> MasterDetailFilter => (Master?.ID ?? Guid.Empty) != Guid.Empty ? 
            Filter<Assignment>.Where(x => x.Job.ID).IsEqualTo(Master.ID) : 
            new Filter<Assignment>().None();


        public JobAssignmentGrid()
        {
            RowHeight = 30;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.SelectColumns = true;
            options.FilterRows = true;
            options.ExportData = true;
        }

        protected override bool CanCreateItems()
        {
            if (base.CanCreateItems())
                return (Master?.ID ?? Guid.Empty) != Guid.Empty;
            return false;
        }

        /// <summary>
        /// Each new assignment has its Job ID and details filled from Master, falling back to
        /// Guid.Empty and a new Job when Master is null.
        /// </summary>
        public override Assignment CreateItem()
        {
            Assignment item = base.CreateItem();
            item.Job.ID = Master?.ID ?? Guid.Empty;
            item.Job.Synchronise(Master ?? new Job());
            return item;
        }

        /// <summary>
        /// The master filter is appended to the caller's criteria before loading.
        /// </summary>
        protected override void Reload(Filters<Assignment> criteria, Columns<Assignment> columns, ref SortOrder<Assignment> sort, CancellationToken token, Action<CoreTable, Exception> action) {
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }            


        #region IDataModelSource

        public string SectionName => "Job Assignments";

        public event DataModelUpdateEvent OnUpdateDataModel;

        /// <summary>
        /// The data model uses MasterDetailFilter, so it is built from the whole job's assignments
        /// whatever the selection.
        /// </summary>
        public DataModel DataModel(Selection selection)
        {
            return new AutoDataModel<Assignment>(MasterDetailFilter);
        }


        #endregion

    }
}
