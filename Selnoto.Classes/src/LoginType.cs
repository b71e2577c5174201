/*
 * Two login modes numbered 1 and 2; Pin and UserNamePassword alias them.
 */
namespace Selnoto.Classes
{
    public enum LoginType
    {
        PIN = 1,
        UserID = 2,
        Pin = PIN, UserNamePassword = UserID
    }
}
