/*
 * Renewal modes numbered 0 to 5; None and Perpetual both alias Permanent, value 0.
 */
namespace Selnoto.Classes
{
    public enum QualificationRenewal
    {
        Permanent = 0,
        Manual = 1,
        Days = 2,
        Weeks = 3,
        Months = 4,
        Years = 5,
        None = Permanent, Perpetual = Permanent
    }
}
