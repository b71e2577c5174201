/*
 * Holds a global setting of recent tags, which starts as an empty array rather than null.
 */
using System;
using ObmeLor.Wpf;
using ObmeLor.Configuration;

namespace PrivaTor
{
    public class KitProductGridSettings : IGlobalConfigurationSettings
    {
        public string[] RecentTags { get; set; } = Array.Empty<string>();
    }
}
