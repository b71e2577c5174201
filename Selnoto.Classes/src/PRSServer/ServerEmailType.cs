/*
 * Two server email kinds; IMAP is zero and so the default value.
 */
namespace PRSServer
{
    public enum ServerEmailType
    {
        IMAP = 0,
        Exchange = 1,
    }
}
