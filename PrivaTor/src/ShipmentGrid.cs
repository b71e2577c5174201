/*
 * Shows shipments in a dynamic grid with a map action column for each tracker's location, several
 * columns kept hidden, record count, column selection and row filtering turned on.
 */
using System;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

public class ShipmentGrid : DynamicDataGrid<Shipment>
{
    public ShipmentGrid() : base()
    {
        ActionColumns.Add(
            new DynamicMapColumn<Shipment>(this, res => res.Tracker.Location)
        );
        
        HiddenColumns.Add(res => res.BarCode);
        HiddenColumns.Add(res => res.ItemCount);
        HiddenColumns.Add(res => res.Delivery.ID);
        HiddenColumns.Add(res => res.Code);
        HiddenColumns.Add(res => res.Delivery.Number);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);

        options.RecordCount = true;
        options.SelectColumns = true;
        options.FilterRows = true;
    }

    protected override void Reload(Filters<Shipment> criteria, Columns<Shipment> columns, ref SortOrder<Shipment> sort,
        CancellationToken token, Action<CoreTable, Exception> action)
    {
        // Replaces any incoming sort with ordering by Code; because sort is passed by ref, the
        // caller sees the replaced order too.
        sort = new SortOrder<Shipment>(r => r.Code);
        
        base.Reload(criteria, columns, ref sort, token, action);
    }
}
