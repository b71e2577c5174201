/*
 * Repository and shell for shipments, exposing the code, description, item count, linked delivery
 * and tracker position. Only the delivery ID and number are writable.
 */
using System;

using ObmeLor.Avalonia;
using ObmeLor.Core;

using Selnoto.Classes;

namespace PRS.Avalonia
{
    public class ShipmentModel : CoreRepository<ShipmentModel, ShipmentShell, Shipment>
    {
        public ShipmentModel(IModelHost host, Func<Filter<Shipment>> filter) : base(host, filter)
        {
        }
    }
    public class ShipmentShell : ObmeLor.Avalonia.Shell<ShipmentModel, Shipment>
    {
        public String Code => Get<String>("Code");
        public String Description => Get<String>("Description");
        public Int32 ItemCount => Get<Int32>("ItemCount");
        /// <summary>
        /// DeliveryID and DeliveryNumber are set independently; nothing here keeps the number in
        /// step when the ID changes.
        /// </summary>
        public Guid DeliveryID { get => Get<Guid>("DeliveryID"); set => Set(value, true, "DeliveryID"); }
        public String DeliveryNumber { get => Get<String>("DeliveryNumber"); set => Set(value, true, "DeliveryNumber"); }
        /// <summary>
        /// The coordinates come from Tracker.Location, two links away from the shipment, and are
        /// read-only.
        /// </summary>
        public Double TrackerLongitude => Get<Double>("TrackerLongitude");
        public Double TrackerLatitude => Get<Double>("TrackerLatitude");
        protected override void ConfigureColumns(ShellColumns<ShipmentModel, Shipment> columns)
        {
            columns.Map("Code", x => x.Code).
                Map("Description", x => x.Description).
                Map("ItemCount", x => x.ItemCount).
                Map("DeliveryID", x => x.Delivery.ID).
                Map("DeliveryNumber", x => x.Delivery.Number).
                Map("TrackerLatitude", x => x.Tracker.Location.Latitude).
                Map("TrackerLongitude", x => x.Tracker.Location.Longitude);
        }
    }
}
