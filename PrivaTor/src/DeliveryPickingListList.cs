/*
 * Shows the picking lists linked to one delivery as a detail grid under a master delivery, and
 * moves picking lists and their delivery items onto or off that delivery. Reload narrows every
 * load with MasterDetailFilter, so rows appear only once Master has a saved ID. DoAdd and
 * DeleteItems both stop when the delivery's Completed value is not empty. Otherwise they write the
 * new delivery link onto the picking lists and onto the delivery items that belong to them, save
 * both through Client calls, and finish with DoChanged.
 */
using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using System;
using Syncfusion.Data;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WPF = ObmeLor.WPF;

namespace PrivaTor
{
    using DataGrid = DynamicDataGrid<PickingList>;
    using Parent = Delivery;

    class DeliveryPickingListList : DataGrid, IMasterDetailControl<Parent, PickingList>
    {
        public Parent Master { get; set; }

        public Filter<PickingList> MasterDetailFilter
        {
            get
            {
                // Unlinking sets a delivery link to Guid.Empty, so filtering on an empty master ID
                // would match every unlinked picking list; a missing master and an unsaved one
                // both fall back to the None filter instead.
                if (Master != null && Master.ID != Guid.Empty)
                    return Filter<PickingList>.Where(x => x.Delivery.ID).IsEqualTo(Master.ID);
                else
                    return new Filter<PickingList>().None();
            }
        }

        public DeliveryPickingListList() : base()
        {
            HiddenColumns.Add(x => x.Delivery.ID);
            ColumnsTag = "DeliveryPickingList";
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.AddRows = true;
            options.DeleteRows = true;
            options.SelectColumns = true;
        }

        protected override DynamicGridColumns LoadColumns()
        {
            var result = new DynamicGridColumns<PickingList>();

            result.Add(x => x.Number, 40, "P/L", alignment: Alignment.MiddleRight);
            result.Add(x => x.Title, 0, "Picking List");
            result.Add(x => x.Filled, 50, "Done", "dd MMM", alignment: Alignment.MiddleRight);
            result.Add(x => x.Boxes, 25, "#", alignment: Alignment.MiddleRight);

            return result; 
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // Master?.ID ?? Guid.Empty treats a null master the same as one without a saved ID.
            if ((Master?.ID ?? Guid.Empty) == Guid.Empty)
            {
                MessageBox.Show("Please select a Delivery First");
                return;
            }

            if (!CoreUtils.IsEmpty(Master.Completed))
            {
                MessageBox.Show("You cannot modify a completed delivery!");
                return;
            }

            // Offers only the delivery job's picking lists whose Archived is still
            // DateTime.MinValue and whose delivery link is not valid, so a list already on a
            // delivery is not offered again.
            var dialog = new MultiSelectDialog<PickingList>(Filter<PickingList>.Where(x => x.Job.ID).IsEqualTo(Master.Job.ID).And(x => x.Archived).IsEqualTo(DateTime.MinValue).And(x => x.Delivery).NotLinkValid()
                , columns: null);

            if(dialog.ShowDialog())
            {
                WPF.Progress.Show("Adding Picking List Items to Delivery");

                PickingList[] lists = dialog.Items();
                // Seeds the Or chain with an ID test against CoreUtils.FullGuid so each selected
                // list can be appended with Or; for lists A and B the filter reads ID = FullGuid
                // or PickingList.ID = A or PickingList.ID = B.
                Filter<DeliveryItem> deliveryItemFilter = Filter<DeliveryItem>.Where(x => x.ID).IsEqualTo(CoreUtils.FullGuid);
                foreach(var list in lists)
                {
                    deliveryItemFilter = deliveryItemFilter.Or(x => x.PickingList.ID).IsEqualTo(list.ID);
                    // Only the in-memory copies are relinked here; they are written by the Save of
                    // lists further down.
                    list.Delivery.ID = Master.ID;
                }

                // Reads the required columns plus Delivery.ID and ID, which is what the relink and
                // save below need.
                var deliveryItems = new Client<DeliveryItem>().Query(deliveryItemFilter, Columns.Required<DeliveryItem>().Add(x => x.Delivery.ID).Add(x => x.ID)).ToArray<DeliveryItem>();
                foreach (var deliveryItem in deliveryItems)
                {
                    deliveryItem.Delivery.ID = Master.ID;
                    deliveryItem.Delivery.Synchronise(Master);
                }

                new Client<DeliveryItem>().Save(deliveryItems, "Added to Delivery");
                new Client<PickingList>().Save(lists, "Added to Delivery");

                DoChanged();
                WPF.Progress.Close();
            }
        }

        public override void DeleteItems(params CoreRow[] rows)
        {
            if (rows == null || rows.Any() == false)
            {
                MessageBox.Show("Please select a row first");
                return;
            }

            if (!CoreUtils.IsEmpty(Master.Completed))
            {
                MessageBox.Show("You cannot modify a completed delivery!");
                return;
            }

            WPF.Progress.Show("Removing Items from Delivery");

            DeliveryItem[] items = Array.Empty<DeliveryItem>();

            // Each row gets its own query and saves, so rows handled before a failing one stay
            // saved.
            foreach (var row in rows)
            {
                Guid pickingListID = row.Get<PickingList, Guid>(x => x.ID, true);

                items = new Client<DeliveryItem>().Query(Filter<DeliveryItem>.Where(x => x.PickingList.ID).IsEqualTo(pickingListID),
                    Columns.Required<DeliveryItem>().Add(x => x.Delivery.ID).Add(x => x.ID)).ToArray<DeliveryItem>();

                // The picking list is loaded fresh by ID rather than built from the grid row, then
                // its delivery link is cleared to Guid.Empty and saved.
                var pickingList = new Client<PickingList>().Load(Filter<PickingList>.Where(x => x.ID).IsEqualTo(pickingListID)).FirstOrDefault();

                if (pickingList != null)
                {
                    pickingList.Delivery.ID = Guid.Empty;
                    new Client<PickingList>().Save(pickingList, "Removed from Delivery");
                }

                if (items.Any())
                {
                    foreach (var item in items)
                        item.Delivery.ID = Guid.Empty;

                    new Client<DeliveryItem>().Save(items, "Removed From Delivery");
                }
            }

            DoChanged();
            WPF.Progress.Close();
        }

        protected override void Reload(Filters<PickingList> criteria, Columns<PickingList> columns, ref SortOrder<PickingList> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Adds the master filter to the criteria the base grid gathered, so each load returns
            // only lists of the current delivery.
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }

}
