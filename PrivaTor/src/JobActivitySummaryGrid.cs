/*
 * Shows per-activity summaries for one master job and maps add, edit and delete on those summary
 * rows onto the JobActivity records behind them. Loading narrows every query to the current Master
 * through MasterDetailFilter. Adding, editing and deleting require a Master with a non-empty ID.
 * Editing goes through a hidden JobActivity grid that is created on first use and then reused.
 * Edit and delete first query the JobActivity rows that match the master job and the selected
 * activity IDs. Both then refresh this grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

using ObmeLor.WPF;

namespace PrivaTor
{
    /// <summary>
    /// Read-only view of JobActivitySummary, with the real changes made on JobActivity records for
    /// the job held in Master.
    /// </summary>
    public class JobActivitySummaryGrid : DynamicDataGrid<JobActivitySummary>, IMasterDetailControl<Job,JobActivitySummary>
    {
        public Job Master { get; set; }

        /// <summary>
        /// With a Master whose ID is not Guid.Empty, rows must match that job. Otherwise
        /// Filter.None() is used instead of a job match.
        /// </summary>
        public Filter<JobActivitySummary> MasterDetailFilter => (Master?.ID ?? Guid.Empty) != Guid.Empty ? Filter<JobActivitySummary>.Where(x => x.Job.ID).IsEqualTo(Master.ID) : new Filter<JobActivitySummary>().None();

        /// <summary>
        /// Created once by CheckEditGrid and kept for later calls; it supplies the editor for
        /// JobActivity records.
        /// </summary>
        private DynamicDataGrid<JobActivity> _editgrid;



        public JobActivitySummaryGrid()
        {
            // Both IDs stay in the row data, because edit and delete read Activity.ID from the
            // selected rows.
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.Activity.ID);
            RowHeight = 30;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Clearing after the base call means only the flags set below apply. Permissions are
            // checked against JobActivity, since every change is written to that type and not to
            // the summary.
            options.Clear();
            
            // Adding rows depends on edit permission for JobActivity.
            if (Security.CanEdit<JobActivity>())
                options.AddRows = true;
            // Edit uses the same edit permission as add.
            if (Security.CanEdit<JobActivity>())
                options.EditRows = true;
            if (Security.CanDelete<JobActivity>())
                options.DeleteRows = true;
            if (Security.CanImport<JobActivity>())
                options.ImportData = true;
            if (Security.CanExport<JobActivity>())
                options.ExportData = true;
            options.FilterRows = true;
            options.MultiSelect = true;
            options.SelectColumns = true;
            options.RecordCount = true;
            options.Print = true;
            options.ShowHelp = true;
        }

        protected override void Reload(Filters<JobActivitySummary> criteria,
            Columns<JobActivitySummary> columns,
            ref SortOrder<JobActivitySummary> sort, 
            System.Threading.CancellationToken token, 
            System.Action<CoreTable, Exception> action)
        {
            // The master filter is appended to whatever criteria the caller built, so the user's
            // own row filters still apply but stay within the current job.
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }

        /// <summary>
        /// Lazy set-up: only the first call finds the JobActivity grid type, creates it and
        /// attaches the editor hook. Later calls do nothing.
        /// </summary>
        private void CheckEditGrid()
        {
            if (_editgrid == null)
            {
                var grid = DynamicGridUtils.FindDynamicGrid(typeof(DynamicDataGrid<>), typeof(JobActivity));
                _editgrid = Activator.CreateInstance(grid) as DynamicDataGrid<JobActivity>;
                _editgrid.OnCustomiseEditor += (sender, items, column, editor) =>
                {
                    // Job.ID is hidden in the editor because DoAdd and DoEdit fill it from Master.
                    if (String.Equals(column.ColumnName, "Job.ID"))
                    {
                        editor.Editable = Editable.Hidden;
                        return;
                    }

                    // Activity.ID is edited through a combo whose lookup type is
                    // JobActivityLookup.
                    if (String.Equals(column.ColumnName, "Activity.ID"))
                        (editor as ComboLookupEditor).Type = typeof(JobActivityLookup);
                };
            }
        }

        protected override bool CanCreateItems()
        {
            // Even when the base grid allows creation, new items need a saved master job.
            if (base.CanCreateItems())
                return (Master?.ID ?? Guid.Empty) != Guid.Empty;
            return false;
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            CheckEditGrid();

            var jobactivity = new JobActivity();
            // Master could be null here, so the code falls back to Guid.Empty and a new Job;
            // CanCreateItems normally keeps this path for jobs that are set.
            jobactivity.Job.ID = Master?.ID ?? Guid.Empty;
            jobactivity.Job.Synchronise(Master ?? new Job());
            
            // The grid refreshes only if the editor reports the items as saved.
            if (_editgrid.EditItems(new JobActivity[] { jobactivity }))
                Refresh(false, true);
        }

        protected override void DoEdit()
        {
            // Summary rows are turned into activity IDs; these IDs, together with Master.ID,
            // identify the JobActivity records.
            var activities = SelectedRows.Select(row => row.Get<JobActivitySummary, Guid>(c => c.Activity.ID)).ToArray();
            if (!activities.Any())
                return;

            if ((Master?.ID ?? Guid.Empty) == Guid.Empty)
            {
                MessageBox.Show("Please select a Job first!");
                return;
            }
            
            CheckEditGrid();

            List<JobActivity> existing;
            // A single query fetches every JobActivity for this job whose activity is in the
            // selected list, loading only the columns that are edited.
            using (new WaitCursor())
                existing = new Client<JobActivity>().Query(
                    FilterBuilder.InList(Filter<JobActivity>.Where(x => x.Job.ID).IsEqualTo(Master.ID).And(x => x.Activity.ID), activities),
                    Columns.Required<JobActivity>().Add(x => x.ID).Add(x => x.Job.ID).Add(x => x.Activity.ID).Add(x => x.Quote).Add(x => x.Budget)
                ).Rows.Select(x => x.ToObject<JobActivity>()).ToList();

            // Selected activities that have no JobActivity yet get a new one linked to Master. For
            // example, selecting 3 activities where 2 already exist edits 2 loaded records plus 1
            // new record.
            foreach (Guid id in activities)
            {
                var jobactivity = existing.FirstOrDefault(x => x.Activity.ID == id);
                if (jobactivity == null)
                {
                    jobactivity = new JobActivity();
                    jobactivity.Job.ID = Master.ID;
                    jobactivity.Job.Synchronise(Master);
                    jobactivity.Activity.ID = id;
                    existing.Add(jobactivity);
                }
            }
            
            // All records, existing and new, open in a single multi-item edit.
            if (_editgrid.EditItems(existing.ToArray()))
                Refresh(false, true);
        }

        protected override void DoDelete()
        {
            var activities = SelectedRows.Select(row => row.Get<JobActivitySummary, Guid>(c => c.Activity.ID)).ToArray();
            if (!activities.Any())
                return;

            if ((Master?.ID ?? Guid.Empty) == Guid.Empty)
            {
                MessageBox.Show("Please select a Job first!");
                return;
            }

            // Nothing is deleted unless the user answers Yes.
            if (MessageBox.Show("Are you sure you wish to delete these activities?","Confirm",MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;


            // Only IDs are loaded, which is enough to delete. Selected activities with no
            // JobActivity for this job produce no record, so nothing is deleted for them.
            var existing = new Client<JobActivity>().Query(FilterBuilder.InList(Filter<JobActivity>.Where(x => x.Job.ID).IsEqualTo(Master.ID).And(x => x.Activity.ID), activities), Columns.None<JobActivity>().Add(x => x.ID)).Rows.Select(x => x.ToObject<JobActivity>());

            using (new WaitCursor())
                new Client<JobActivity>().Delete(existing.ToArray(), "Deleted from JobActivitySummary");

            // The refresh runs even when nothing matched.
            Refresh(false, true);
        }

    }
}
