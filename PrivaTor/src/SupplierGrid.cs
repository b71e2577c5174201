/*
 * A supplier list grid that adds a post column and a map action on each supplier's Delivery. Row
 * filtering, column selection and multi-select are turned on. New suppliers get the default
 * status.
 */
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;

namespace PrivaTor;

public class SupplierGrid : DynamicDataGrid<Supplier>
{
    protected override void Init()
    {
        base.Init();
        PostUtils.AddPostColumn(this);

        ActionColumns.Add(new DynamicMapColumn<Supplier>(this, x => x.Delivery));
    }

    public override Supplier CreateItem()
    {
        var result = base.CreateItem();
        // Fetches only the ID of a status flagged Default and takes the first match. If there is
        // none, the ID is Guid.Empty.
        result.SupplierStatus.ID = Client.Query<SupplierStatus>(
            Filter<SupplierStatus>.Where(x => x.Default).IsEqualTo(true),
                Columns.None<SupplierStatus>().Add(x => x.ID)).ToObjects<SupplierStatus>().FirstOrDefault()?.ID ?? Guid.Empty;
        return result;
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.FilterRows = true;

        options.SelectColumns = true;
        options.MultiSelect = true;
    }

    public bool IsReady { get; set; }
}
