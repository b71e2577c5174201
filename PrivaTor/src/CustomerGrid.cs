/*
 * Main editable customer grid with filtering, multi-select and export, plus schedule, map and post
 * action columns.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Wpf;
#nullable enable
namespace PrivaTor
{
    class CustomerGrid : DynamicDataGrid<Customer>
    {
        public CustomerGrid() : base()
        {
            ActionColumns.Add(new DynamicScheduleEditorColumn<Customer>());
            HiddenColumns.Add(x => x.ActiveSchedules);
            // The map column takes its position from each customer's delivery location.
            ActionColumns.Add(new DynamicMapColumn<Customer>(this, x => x.Delivery.Location));
            PostUtils.AddPostColumn(this);
            
        }
        /// <summary>
        /// Gives each new customer the ID of the first CustomerStatus flagged Default; if none is
        /// flagged, the status ID stays Guid.Empty. Only the ID column is fetched for the lookup.
        /// </summary>
        public override Customer CreateItem()
        {
            var row = base.CreateItem();
            row.CustomerStatus.ID = Client.Query<CustomerStatus>(
                Filter<CustomerStatus>.Where(x => x.Default).IsEqualTo(true),
                Columns<CustomerStatus>.None().Add(x => x.ID))
                .ToObjects<CustomerStatus>().FirstOrDefault()?.ID ?? Guid.Empty;
            return row;
        }
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.SelectColumns = true;
            options.MultiSelect = true;
            options.FilterRows = true;
            options.ExportData = true;

            options.AddRows = true;
            options.EditRows = true;
            options.DeleteRows = true;
        }

        public Customer[]? Customers { get; private set; }
        

    }
}
