using System;
using System.Collections.Generic;
using System.Linq;

using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Filter choices to apply when a grid is shown.
    /// </summary>
    public class DynamicGridSelectedFilterSettings
    {
        /// <summary>
        /// A temporary filter text string that can be used to filter the grid
        /// ad-hoc. This filter will be added to the SelectedFilter
        /// </summary>
        public string TemporaryFilter { get; set; }

        /// <summary>
        /// A list of filter definitions (from the database) that should be
        /// marked as "selected" when the grid is shown.
        /// </summary>
        public List<CoreFilterDefinition> SelectedFilters { get; set; }

        /// <summary>
        /// When true, allow the selection of multiple filters to be used.
        /// </summary>
        public bool MultipleFilters { get; set; }
        public DynamicGridSelectedFilterSettings()
        {
            SelectedFilters = new List<CoreFilterDefinition>();
            MultipleFilters = false;
        }

        public DynamicGridSelectedFilterSettings(List<ICoreFilterDefinition> selectedFilters, bool multipleFilters, string temporaryFilter)
        {
            // Definitions that are not CoreFilterDefinition are rebuilt by name only, with an
            // empty filter text.
            SelectedFilters = selectedFilters.Select(x => x is CoreFilterDefinition cfd ? cfd : new CoreFilterDefinition() { Name = x.Name, Filter = "" }).ToList();
            // More than one selected filter turns on multiple-filter mode.
            MultipleFilters = multipleFilters || selectedFilters.Count > 1;
            TemporaryFilter = temporaryFilter;
        }
    }

    /// <summary>
    /// Built-in filter whose filter comes from the GetFilter delegate, not from stored text.
    /// </summary>
    public class DynamicGridFilterComponentBuiltInFilter<T> : ICoreFilterDefinition
    {
        public string Name { get; set; }

        public Func<Filter<T>> GetFilter { get; set; }
        public Filter<T1> AsFilter<T1>()
        {
            return null;
        }
    }
}
