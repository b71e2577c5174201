/*
 * Data model named "Deliveries" that pairs the filtered deliveries with their delivery items,
 * joined on Delivery.ID.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PrivaTor;

public class DeliveryBuilderDataModel: BaseDataModel<Delivery>
{
    public DeliveryBuilderDataModel(Filter<Delivery> filter) : base(filter)
    {
        AddChildTable<Delivery, DeliveryItem>(x => x.ID, x => x.Delivery.ID);
    }

    public override String Name => "Deliveries";
}
