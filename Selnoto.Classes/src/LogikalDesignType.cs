/*
 * Enumerates Logikal design approval states, with None as the zero default.
 */
namespace Selnoto.Classes
{
    public enum LogikalDesignType
    {
        None, Approved, NotApproved
    }
}
