/*
 * Lists the labour activities of a job's bills of materials, scoped either to one bill (Master)
 * or, when no Master is set, to every bill belonging to Job. Setting Master reconfigures the grid,
 * so the Add option follows whether a master exists. Reload appends MasterDetailFilter to the
 * user's criteria, so rows outside that scope are never loaded. CreateItem links each new row to
 * the master bill and its job, with a default one-hour duration.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class JobBillOfMaterialsLabourGrid : DynamicDataGrid<JobBillOfMaterialsActivity>, IMasterDetailControl<JobBillOfMaterials, JobBillOfMaterialsActivity>, IMasterDetailControl<JobBillOfMaterials>
    {
        private JobBillOfMaterials _master;

        public Job? Job { get; set; }

        /// <summary>
        /// The setter calls Reconfigure so that AddRows in DoReconfigure is recomputed whenever the
        /// master changes.
        /// </summary>
        public JobBillOfMaterials? Master
        {
            get => _master;
            set
            {
                _master = value;
                Reconfigure();
            }
        }

        public bool ReorderRows { get; set; } = true;

        /// <summary>
        /// Hides the base member. With a master, rows are matched by bill ID. With no master but a
        /// Job that has a non-empty ID, rows are matched on the job of their bill. Otherwise, and
        /// also for an unsaved master whose ID is empty, the filter is None.
        /// </summary>
        public new Filter<JobBillOfMaterialsActivity> MasterDetailFilter
        {
            get
            {
                if (Master is null)
                {
                    if(Job is not null && Job.ID != Guid.Empty)
                        return Filter<JobBillOfMaterialsActivity>.Where(x => x.BillOfMaterials.Job.ID).IsEqualTo(Job.ID);
                    return new Filter<JobBillOfMaterialsActivity>().None();
                }
                
                if(Master.ID == Guid.Empty)
                    return new Filter<JobBillOfMaterialsActivity>().None();
                
                return Filter<JobBillOfMaterialsActivity>.Where(x => x.BillOfMaterials.ID).IsEqualTo(Master.ID);
            }
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
            options.ExportData = true;
            options.FilterRows = true;
            options.MultiSelect = true;
            options.EditRows = true;
            options.DeleteRows = true;
            // Adding is offered only with a master, because CreateItem needs one to link the new
            // row.
            options.AddRows = Master is not null;
            options.ReorderRows = ReorderRows;
        }

        protected override void Init()
        {
            base.Init();
            HiddenColumns.Add(x => x.Activity.ID);
            HiddenColumns.Add(x => x.Activity.Code);
            HiddenColumns.Add(x => x.Activity.Description);
            HiddenColumns.Add(x => x.BillOfMaterials.ID);
            HiddenColumns.Add(x => x.BillOfMaterials.Description);
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.HourlyCost);
        }

        public new event DataModelUpdateEvent? OnUpdateDataModel;

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // Rejects a missing master, an unsaved master (empty ID) or one whose ID is
            // CoreUtils.FullGuid before any row is created. The base add always receives false,
            // whatever argument was passed.
            if(Master is null || Master.ID == Guid.Empty || Master.ID == CoreUtils.FullGuid)
            {
                MessageWindow.ShowMessage("Please select a bill of materials to cancel.", "Select BOM", null);
                return;
            }
            base.DoAdd(false);
        }

        public override JobBillOfMaterialsActivity CreateItem()
        {
            var result = base.CreateItem();
            if (Master is not null)
            {
                // The ID is set first and Synchronise then copies the master's linked fields. The
                // job link is taken from the master bill, not from the Job property.
                result.BillOfMaterials.ID = Master.ID;
                result.BillOfMaterials.Synchronise(Master);
                result.Job.ID = Master.Job.ID;
                result.Job.Synchronise(Master.Job);
            }
            // The one-hour duration is applied even when there is no master.
            result.Duration = TimeSpan.FromHours(1);
            return result;
        }

        protected override void Reload(Filters<JobBillOfMaterialsActivity> criteria, Columns<JobBillOfMaterialsActivity> columns, ref SortOrder<JobBillOfMaterialsActivity> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception?> action)
        {
            // Added to whatever criteria the grid already holds, so user filters narrow the master
            // scope but never widen it.
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
