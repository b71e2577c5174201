/*
 * Stores per-user filter settings for a grid through IUserConfigurationSettings. Filters holds the
 * selected filters and starts as a default-constructed selection. The obsolete CurrentFilter
 * setter turns a single non-null definition into a one-item Filters selection, while a null
 * assignment leaves Filters unchanged.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using Microsoft.Win32;

using System;
using System.Collections.Generic;

namespace PrivaTor
{
    public class StagingSetoutGridSettings : IUserConfigurationSettings
    {
        #region Obsolete

        [Obsolete]
        private CoreFilterDefinition _currentFilter;

        [Obsolete]
        public CoreFilterDefinition CurrentFilter
        {
            get
            {
                return _currentFilter;
            }

            set
            {
                if (value != null)
                {
                    Filters = new DynamicGridSelectedFilterSettings(new List<ICoreFilterDefinition> { value }, false, null);
                }
            }
        }

        #endregion

        #region New Filters

        public DynamicGridSelectedFilterSettings Filters { get; set; } = new DynamicGridSelectedFilterSettings();

        #endregion

    }
}
