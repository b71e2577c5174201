/*
 * Dump formats numbered 0 to 2; None, being zero, is the default value.
 */
namespace PRSServer
{
    public enum DumpFormat
    {
        None = 0,
        Raw = 1,
        SemiParsed = 2
    }
}
