/*
 * Per-user settings for the receipt grid's selected filters.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;
using ObmeLor.Configuration;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class ReceiptGridSettings : IUserConfigurationSettings
    {
        [Obsolete("Use Filters")]
        private CoreFilterDefinition? _currentFilter;
        
        [Obsolete("Use Filters")]
        public CoreFilterDefinition? CurrentFilter
        {
            get => _currentFilter;
            set
            {
                // Assigning a non-null legacy CurrentFilter replaces Filters with a single-entry
                // list holding it, passing false and an empty string as the other arguments;
                // assigning null leaves Filters unchanged.
                if (value != null)
                {
                    Filters = new DynamicGridSelectedFilterSettings(
                        new List<ICoreFilterDefinition> { value },
                        false, ""
                        );
                }
            }
        }
        
        public DynamicGridSelectedFilterSettings? Filters { get; set; } = new();

        public ReceiptGridSettings() : base()
        {
            
        }
    }
}
