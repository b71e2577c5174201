/*
 * Shows timesheets for a single master job. MasterDetailFilter is added on every reload, and when
 * there is no master or its ID is empty it becomes a None filter, so nothing loads. New timesheets
 * are stamped with the master job, and creating them is blocked until a master with an ID is set.
 */
using System;
using System.Linq;
using System.Threading;
using ObmeLor.Core;
using System.Linq.Expressions;
using ObmeLor.Wpf;
using ObmeLor.DynamicGrid;
using Selnoto.Classes;

namespace PrivaTor
{
    public class JobTimesheetGrid : TimesheetGrid, IMasterDetailControl<Job, TimeSheet>, IDataModelSource
    {

        public Job Master { get; set; }

        /// <summary>
        /// A null master or empty ID yields a None filter instead of matching timesheets that have
        /// no job.
        /// </summary>
        public Filter<TimeSheet> MasterDetailFilter => (Master?.ID ?? Guid.Empty) != Guid.Empty
            ? FilterBuilder.IsEqualTo(Filter<TimeSheet>.Where(x => x.Job.ID), Master.ID)
            : new Filter<TimeSheet>().None();
        
        
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.FilterRows = true;
            options.MultiSelect = true;
            options.EditRows = true;
        }

        public event DataModelUpdateEvent OnUpdateDataModel;

        public string SectionName => "Job Timesheets";

        /// <summary>
        /// Builds a model restricted to the IDs of the selected timesheets.
        /// </summary>
        public DataModel DataModel(Selection selection)
        {
            var records = ExtractValues(x => x.ID, selection).ToArray();
            return new BaseDataModel<TimeSheet>(FilterBuilder.InList(Filter<TimeSheet>.Where(x => x.ID), records));
        }

        /// <summary>
        /// Blocked without a master ID, so CreateItem never produces a timesheet with an empty job.
        /// </summary>
        protected override bool CanCreateItems() => base.CanCreateItems() && (Master?.ID ?? Guid.Empty) != Guid.Empty;

        public override TimeSheet CreateItem()
        {
            var result = base.CreateItem();
            result.Job.ID = Master?.ID ?? Guid.Empty;
            result.Job.Synchronise(Master ?? new Job());
            return result;
        }
        
        protected override void Reload(Filters<TimeSheet> criteria, Columns<TimeSheet> columns, ref SortOrder<TimeSheet> sort, CancellationToken token,
            Action<CoreTable, Exception> action)
        {
            // Added on each reload, so a change of Master takes effect at the next refresh.
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
