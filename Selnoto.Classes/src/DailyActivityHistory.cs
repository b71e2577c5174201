/*
 * Local configuration settings that map DateTime keys to activity strings; because DateTime
 * equality compares ticks, keys that differ only in time of day stay separate entries.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Configuration;

namespace Selnoto.Classes
{
    public class DailyActivityHistory : ILocalConfigurationSettings
    {
        public Dictionary<DateTime, string> Activities { get; set; }
    }
}
