/*
 * Data model for shipments under a filter, with no child tables, named Shipments.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ShipmentDataModel : BaseDataModel<Shipment>
    {
        public ShipmentDataModel(Filter<Shipment> filter) : base(filter)
        {
        }

        public override string Name => "Shipments";
    }
}
