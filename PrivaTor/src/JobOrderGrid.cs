/*
 * Lists consolidated purchase order items belonging to one job, acting as the detail side of a job
 * master-detail view. Each reload appends the master job filter and a non-zero quantity filter to
 * the incoming criteria before the base grid fetches data. Editing opens the underlying purchase
 * order item, located through the hidden order item ID column, and reloads the grid only if the
 * edit reports a change. The selected rows can also be exposed as a data model for the "Job
 * Orders" section.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;

using System.Windows;
using System.Windows.Controls;
using System.Threading;

using Syncfusion.Windows.Tools.Controls;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;


using Selnoto.Classes;

namespace PrivaTor
{
    public class JobOrderGrid : DynamicDataGrid<ConsolidatedPurchaseOrderItem>, IMasterDetailControl<Job, ConsolidatedPurchaseOrderItem>, IDataModelSource
    {
        private Job _master;
        public Job Master
        {
            get
            {
                return _master;
            }
            set
            {
                _master = value;
            }
        }

        public Filter<ConsolidatedPurchaseOrderItem> MasterDetailFilter
        {
            get
            {
                // With no job, or a job whose ID is Guid.Empty, the None() filter is returned
                // instead of a filter matching an empty job ID.
                if (Master == null || Master.ID == Guid.Empty)
                {
                    return new Filter<ConsolidatedPurchaseOrderItem>().None();
                }
                return new Filter<ConsolidatedPurchaseOrderItem>(x => x.Job.ID).IsEqualTo(Master.ID);
            }
        }

        public JobOrderGrid()
        {
            ColumnsTag = "JobOrders";

            // Hidden rather than left out so that DoEdit and DataModel can still read the order
            // item ID from each row.
            HiddenColumns.Add(x => x.OrderItem.ID);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
            options.FilterRows = true;
            options.ExportData = true;
            options.EditRows = true;
        }

        protected override void DoEdit()
        {
            // Only the first selected row is edited, and with nothing selected the method does
            // nothing.
            if (SelectedRows.Length == 0)
                return;

            var Edited = DynamicGridUtils
                    .EditEntity<PurchaseOrderItem>(SelectedRows[0].Get<ConsolidatedPurchaseOrderItem, Guid>(x => x.OrderItem.ID),
                                null,
                                false);

            if (Edited)
                Refresh(false, true);
        }

        public event DataModelUpdateEvent OnUpdateDataModel;

        public string SectionName
        {
            get { return "Job Orders"; }
        }

        public DataModel DataModel(Selection selection)
        {
            var Guids = ExtractValues(x => x.OrderItem.ID, selection).ToArray();
            return new BaseDataModel<ConsolidatedPurchaseOrderItem>(
                new Filter<ConsolidatedPurchaseOrderItem>(x => x.ID).InList(Guids),
                null, null
            );
        }

        protected override void Reload(Filters<ConsolidatedPurchaseOrderItem> criteria, Columns<ConsolidatedPurchaseOrderItem> columns,
            ref SortOrder<ConsolidatedPurchaseOrderItem> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Both filters are added alongside whatever criteria the caller already supplied
            // rather than replacing them, so user row filters still apply.
            criteria.Add(MasterDetailFilter);

            criteria.Add(Filter<ConsolidatedPurchaseOrderItem>.Where(x=>x.Qty).IsNotEqualToConstant(FilterConstant.Zero));
            
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }

}
