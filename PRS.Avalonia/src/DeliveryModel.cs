/*
 * Repository of Delivery records, paired with DeliveryShell, that accepts an optional filename
 * callback.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class DeliveryModel : CoreRepository<DeliveryModel, DeliveryShell, Selnoto.Classes.Delivery>
    {
        public DeliveryModel(IModelHost host, Func<Filter<Delivery>> filter, Func<string>? filename = null) : base(host, filter, filename)
        {
        }
    }
}
