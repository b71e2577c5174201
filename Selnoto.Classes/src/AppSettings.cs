/*
 * Holds a string-keyed dictionary of string settings as an ILocalConfigurationSettings object.
 */
using System.Collections.Generic;
using ObmeLor.Configuration;

namespace Selnoto.Classes
{
    public class AppSettings : ILocalConfigurationSettings
    {
        public Dictionary<string, string> Settings { get; set; }
    }
        

}
