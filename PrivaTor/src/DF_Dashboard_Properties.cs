/*
 * Holds the saved settings for a digital forms dashboard: the selected category, form and job,
 * which filter panels and forms are shown, a date range, and lists of named filters kept under
 * string keys.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;
using System;
using System.Collections.Generic;

namespace PrivaTor
{
    /// <summary>
    /// A named filter, with the name edited before the filter expression.
    /// </summary>
    public class DFFilter: BaseObject
    {
        [EditorSequence(1)]
        [TextBoxEditor]
        public string Name { get; set; } = "";
        
        [EditorSequence(2)]
        [FilterEditor]
        public string Filter { get; set; } = "";
    }
    public class DigitalFormsDashboardProperties : IUserConfigurationSettings, IDashboardProperties
    {
        public string Category { get; set; } = "ALL_FORMS";
        public bool ShowJobFilter { get; set; } = false;
        public bool ShowDateFilter { get; set; } = true;
        public bool ShowIncompleteForms { get; set; } = false;
        public bool UseIconsForFormTypes { get; set; } = false;
        public Guid SelectedForm { get; set; } = Guid.Empty;
        public Guid JobID { get; set; } = Guid.Empty;
        /// <summary>
        /// Starts empty; each key holds its own list of named filters.
        /// </summary>
        public Dictionary<string, List<DFFilter>> Filters { get; set; } = new Dictionary<string, List<DFFilter>>();
        public DateFilterType DateFilterType { get; set; } = DateFilterType.None;
        /// <summary>
        /// new DateTime() is DateTime.MinValue, so both dates start at 0001-01-01 until set.
        /// </summary>
        public DateTime FromDate { get; set; } = new DateTime();
        public DateTime ToDate { get; set; } = new DateTime();
    }
}
