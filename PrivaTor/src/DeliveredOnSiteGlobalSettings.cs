/*
 * Holds one global configuration value, a page size defaulting to 5000.
 */
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.Configuration;

namespace PrivaTor;

public class DeliveredOnSiteGlobalSettings : BaseObject, IGlobalConfigurationSettings
{
    public int PageSize { get; set; } = 5000;
}
