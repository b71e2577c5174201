/*
 * Global configuration record holding the ready-to-go grid's page size, default 5000.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PrivaTor
{
    public class ReadyToGoGlobalSettings : BaseObject, IGlobalConfigurationSettings
    {
        public int PageSize { get; set; } = 5000;
    }
}
