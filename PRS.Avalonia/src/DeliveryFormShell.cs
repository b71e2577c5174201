/*
 * Holds the digital form instances that belong to deliveries. It passes a null filename to the
 * base model and offers the loaded items as form-instance shells.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class DeliveryFormModel : DigitalFormInstanceModel<DeliveryFormModel, DeliveryFormShell, DeliveryForm>
    {
        public DeliveryFormModel(IModelHost host, Func<Filter<DeliveryForm>> filter) : base(host, filter, null)
        {
        }

        /// <summary>
        /// Builds a new array on every access. It keeps only the items that implement
        /// IDigitalFormInstanceShell, in their current order.
        /// </summary>
        public IDigitalFormInstanceShell[] Forms => Items.OfType<IDigitalFormInstanceShell>().ToArray();
    }

    public class DeliveryFormShell : DigitalFormInstanceShell<DeliveryFormModel, Delivery, DeliveryLink, DeliveryForm>
    {
    }
}
