/*
 * Holds user configuration for a time sheet grid's filter selection; assigning a single filter
 * through the obsolete property replaces the selected filter settings with a one-element list.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class TimeSheetGridSettings : IUserConfigurationSettings
    {
        [Obsolete]
        private CoreFilterDefinition _currentFilter;
        [Obsolete]
        public CoreFilterDefinition CurrentFilter
        {
            get => _currentFilter;
            set
            {
                // Null assignments are ignored, so Filters keeps its previous value.
                if (value != null)
                {
                    Filters = new DynamicGridSelectedFilterSettings(new List<ICoreFilterDefinition>() { value }, false, null);
                }
            }
        }
        public DynamicGridSelectedFilterSettings Filters { get; set; } = new DynamicGridSelectedFilterSettings();
    }
}
