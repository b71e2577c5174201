/*
 * Repository and shell for stock areas, where every mapped property is readable and writable. The
 * columns cover the area's code, description and active flag plus the ID, code and description of
 * its warehouse. A derived display string joins the warehouse fields.
 */
using System;

using ObmeLor.Avalonia;
using ObmeLor.Core;

using Selnoto.Classes;

namespace PRS.Avalonia
{
    public class StockAreaModel : CoreRepository<StockAreaModel, StockAreaShell, StockArea>
    {
        /// <summary>
        /// The optional third argument is passed to CoreRepository unchanged.
        /// </summary>
        public StockAreaModel(IModelHost host, Func<Filter<StockArea>> filter, Func<String>? cache = null) : base(host, filter, cache)
        { }

    }

    public class StockAreaShell : ObmeLor.Avalonia.Shell<StockAreaModel, StockArea>
    {
        public String Code
        {
            get => Get<String>("Code");
            set => Set(value, true, "Code");
        }

        public String Description
        {
            get => Get<String>("Description");
            set => Set(value, true, "Description");
        }

        public Guid WarehouseID
        {
            get => Get<Guid>("WarehouseID");
            set => Set(value, true, "WarehouseID");
        }

        public String WarehouseCode
        {
            get => Get<String>("WarehouseCode");
            set => Set(value, true, "WarehouseCode");
        }

        public String WarehouseDescription
        {
            get => Get<String>("WarehouseDescription");
            set => Set(value, true, "WarehouseDescription");
        }

        /// <summary>
        /// Computed on each read and not mapped. An empty WarehouseID gives ""; otherwise code "W1"
        /// and description "Main" give "W1: Main".
        /// </summary>
        public String WarehouseDisplay => WarehouseID == Guid.Empty ? "" : WarehouseCode + ": " + WarehouseDescription;

        public Boolean Active
        {
            get => Get<Boolean>("Active");
            set => Set(value, true, "Active");
        }

        protected override void ConfigureColumns(ShellColumns<StockAreaModel, StockArea> columns)
        {
            columns.
                Map("Code", x => x.Code).
                Map("Description", x => x.Description).
                Map("WarehouseID", x => x.Warehouse.ID).
                Map("WarehouseCode", x => x.Warehouse.Code).
                Map("WarehouseDescription", x => x.Warehouse.Description).
                Map("Active", x => x.Active);
        }

        public override string[] TextSearchValues()
        {
            // Search covers the area's own code and description, not the warehouse fields.
            return [Code, Description];
        }
    }
}
