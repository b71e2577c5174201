/*
 * Lists the equipment attached to the master job, loading only that job's rows and nothing when no
 * job is set. Generated columns starting with "Job." are dropped, new items are pre-linked to the
 * master, and the Job.ID editor is read-only, so records stay tied to the job. The selected rows
 * become a data model.
 */
using ObmeLor.Core;

using System;
using System.Collections.Generic;
using System.Linq;

using Syncfusion.Data;

using Selnoto.Classes;

using ObmeLor.WPF;
using System.CodeDom;
using System.Windows.Controls;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.XlsIO.Parser.Biff_Records;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class JobEquipmentGrid: DynamicDataGrid<JobEquipment>, IMasterDetailControl<Job, JobEquipment>, IMasterDetailControl<Job>, IDataModelSource
    {
        public Job? Master { get; set; }

        /// <summary>
        /// An empty master ID gives a filter that matches nothing rather than all equipment.
        /// </summary>
        public Filter<JobEquipment> MasterDetailFilter => (Master?.ID ?? Guid.Empty) != Guid.Empty ?
                FilterBuilder.IsEqualTo<JobEquipment, Guid>(x=>x.Job.ID, Master!.ID) : new Filter<JobEquipment>().None();

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.SelectColumns = true;
            options.FilterRows = true;
        }

        public override DynamicGridColumns GenerateColumns()
        {
            DynamicGridColumns result = new DynamicGridColumns();
            // Removes every column whose name starts with "Job.", since all rows share the same
            // master job.
            result.AddRange(base.GenerateColumns().Where(x => !x.ColumnName.StartsWith("Job.")));
            return result;
        }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public string SectionName => "Job Equipment";

        public DataModel DataModel(Selection selection)
        {
            Guid[] ids = ExtractValues(x => x.ID, selection).ToArray();
            return new BaseDataModel<JobEquipment>(FilterBuilder.InList<JobEquipment, Guid>(x => x.ID, ids));
        }

        protected override void Reload(Filters<JobEquipment> criteria, Columns<JobEquipment> columns, ref SortOrder<JobEquipment>? sort, 
            System.Threading.CancellationToken token,
            Action<CoreTable, Exception?> action)
        {
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override bool CanCreateItems()
        {
            return base.CanCreateItems() && (Master?.ID ?? Guid.Empty) != Guid.Empty;
        }

        /// <summary>
        /// Fills the job link from the master. CanCreateItems already blocks creation when there is
        /// no master ID.
        /// </summary>
        public override JobEquipment CreateItem()
        {
            var result = base.CreateItem();
            result.Job.ID = Master?.ID ?? Guid.Empty;
            result.Job.Synchronise(Master ?? new Job());
            return result;   
        }

        protected override void CustomiseEditor(IDynamicEditorForm form, JobEquipment[] items, DynamicGridColumn column, BaseEditor editor)
        {
            // The job link set in CreateItem cannot be changed in the editor.
            if (string.Equals(column.ColumnName, "Job.ID"))
                editor.Editable = Editable.None;
            base.CustomiseEditor(form, items, column, editor);
        }
    }
}
