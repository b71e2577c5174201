/*
 * Per-user settings for the data entry panel: a preview width with no editor, and a cache age in
 * days that defaults to seven.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PrivaTor;

public class DataEntryPanelSettings : BaseObject, IUserConfigurationSettings
{
    [NullEditor]
    public double PreviewWidth { get; set; }
    
    private static readonly double DefaultCacheAge = 7;
    [Comment("Age of cached documents before they are deleted (days)")]
    [DoubleEditor]
    public double CacheAge { get; set; } = DefaultCacheAge;
}
