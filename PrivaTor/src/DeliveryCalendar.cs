/*
 * Defines a delivery-change callback and three delivery filter states.
 */
using ObmeLor.Core;

namespace PrivaTor
{
    public delegate void DeliveryChangedEvent(object sender);

    public enum DeliveryFilter
    {
        UnAssigned,
        Booked,
        Open
    }
}
