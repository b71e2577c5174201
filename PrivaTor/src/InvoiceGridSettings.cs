/*
 * Stores per-user invoice grid settings, with the chosen filters kept in Filters. The obsolete
 * CurrentFilter setter turns one filter definition into a one-item Filters value.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace PrivaTor
{
    public class InvoiceGridSettings : IUserConfigurationSettings
    {
        [Obsolete]
        private CoreFilterDefinition _currentFilter;
        [Obsolete]
        public CoreFilterDefinition CurrentFilter
        {
            get { return _currentFilter; }
            set 
            {
                // A null value is ignored, leaving Filters as it was. The backing field is not
                // written.
                if(value != null)
                {
                    Filters = new DynamicGridSelectedFilterSettings(new List<ICoreFilterDefinition>() { value }, false, null);
                }
            }
        }

        /// <summary>
        /// Initialised with a fresh instance, so Filters is non-null on a new object.
        /// </summary>
        public DynamicGridSelectedFilterSettings Filters { get; set; } = new();
    }
}
