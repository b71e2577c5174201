/*
 * Three Sigfox type values, with Location being zero and the default.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public enum SigfoxType
    {
        Location = 0,
        DeviceStats = 1,
        DownloadAcknowledgement = 2
    }
}
