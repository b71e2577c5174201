/*
 * Supplies digital form lookups for deliveries through the generic base.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

public class DeliveryFormLookups : DigitalFormInstanceLookups<Delivery, DeliveryLink, DeliveryForm>
{
}
