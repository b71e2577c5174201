/*
 * Local configuration that maps each key Guid to a DateTime.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PRS.DigitalKey
{
    public class DigitalKeySettings: ILocalConfigurationSettings
    {
        public Dictionary<Guid, DateTime> Authorisations { get; private set; }
        
        public DigitalKeySettings()
        {
            // The map starts empty, so it is never null. Each Guid appears at most once.
            Authorisations = new();
        }
    }
}
