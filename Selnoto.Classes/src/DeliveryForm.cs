/*
 * Digital form bound to Delivery, captioned and tracked as "Digital Forms", with "DF" as its
 * auto-increment prefix.
 */
namespace Selnoto.Classes;

using ObmeLor.Core;

[Caption("Digital Forms")]
[UserTracking("Digital Forms")]
public class DeliveryForm : FixedEntityForm<Delivery, DeliveryLink, DeliveryForm>, IDigitalForm<Delivery>
{
    public override string AutoIncrementPrefix()
    {
        return "DF";
    }

}
