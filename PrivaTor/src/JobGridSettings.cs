/*
 * Assigning a non-null filter to CurrentFilter replaces Filters with a one-entry selection holding
 * it, while assigning null leaves Filters as it is.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class JobGridSettings : IUserConfigurationSettings
    {
        [Obsolete]
        public CoreFilterDefinition? CurrentFilter
        {
            get => _currentFilter;
            set
            {
                if (value != null)
                {
                    // The replacement selection holds only this one filter, so any filters chosen
                    // before are dropped.
                    Filters = new DynamicGridSelectedFilterSettings(new List<ICoreFilterDefinition>(){ value }, false, "");
                }
            }
        }

        [Obsolete]
        private CoreFilterDefinition? _currentFilter;

        public DynamicGridSelectedFilterSettings Filters { get; set; } = new DynamicGridSelectedFilterSettings();
    }
}
