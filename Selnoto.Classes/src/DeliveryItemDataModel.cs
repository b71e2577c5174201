/*
 * Data model over DeliveryItem records, named "Delivery Items", adding no tables of its own.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class DeliveryItemDataModel : BaseDataModel<DeliveryItem>
    {

        public DeliveryItemDataModel(Filter<DeliveryItem> filter) : base(filter) { }
        public override string Name => "Delivery Items";
    }
}
