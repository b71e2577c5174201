/*
 * Shows picking lists for the job set as Master, highest number first, with an image column that
 * flags lists whose stock has been updated. Reload adds the master filter and replaces any
 * incoming sort with a descending sort on Number. New picking lists can be created only once a job
 * with a non-empty ID is set, and each one is stamped with that job before it is returned.
 */
using System;
using System.Data.Common;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;

using Syncfusion.Windows.Tools.Controls;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Selnoto.Classes;

namespace PrivaTor
{
    class JobPickingListGrid : DynamicDataGrid<PickingList>, IMasterDetailControl<Job, PickingList>
    {

        private Job _master;
        public Job Master
        {
            get { return _master; }
            set { _master = value; }
        }
        public Filter<PickingList> MasterDetailFilter {
            get  {
                if ((Master?.ID ?? Guid.Empty) == Guid.Empty)
                    return new Filter<PickingList>().None();
                return new Filter<PickingList>(x => x.Job.ID).IsEqualTo(Master.ID);
            }
        }

        /// <summary>
        /// Loaded once per grid and returned for every row that shows the icon.
        /// </summary>
        private readonly ImageSource forklift = PRS.Shared.Lucide.forklift;

        public JobPickingListGrid()
        {
            HiddenColumns.Add(Columns.Required<PickingList>());
            HiddenColumns.Add(x => x.ID);
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.StockUpdated);
            
            ActionColumns.Add(
                new DynamicImageColumn(StockStatus)
            );
        }

        private ImageSource StockStatus(CoreRow row)
        {
            if (row != null)
            {
                // A row whose StockUpdated date is empty gets no image, so only lists with a
                // recorded stock update show the forklift, while a null row gets the forklift.
                if (CoreUtils.IsEmpty(row.Get<PickingList, DateTime>(c => c.StockUpdated)))
                    return null;
            }
            return forklift;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.SelectColumns = true;
            options.FilterRows = true;
        }


        protected override void Reload(Filters<PickingList> criteria, Columns<PickingList> columns,
            ref SortOrder<PickingList> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            criteria.Add(MasterDetailFilter);
            // Overwrites the sort passed by reference, so any sort chosen by the caller is
            // discarded.
            sort = new SortOrder<PickingList>(x => x.Number, SortDirection.Descending);
            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override bool CanCreateItems()
        {
            if (base.CanCreateItems())
                return (Master?.ID ?? Guid.Empty) != Guid.Empty;

            return false;
        }

        public override PickingList CreateItem()
        {
            var result = base.CreateItem();
            // Falls back to Guid.Empty and a blank Job when Master is null, although
            // CanCreateItems blocks creation in that case.
            result.Job.ID = Master?.ID ?? Guid.Empty;
            result.Job.Synchronise(Master ?? new Job());
            return result;
        }


    }
}
