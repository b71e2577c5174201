/*
 * Data model over Delivery records, named "Deliveries", adding no tables beyond the base class's.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class DeliveryDataModel : BaseDataModel<Delivery>
    {

        public DeliveryDataModel(Filter<Delivery> filter) : base(filter) { }
        public override string Name => "Deliveries";
    }
}
