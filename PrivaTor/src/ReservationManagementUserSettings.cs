/*
 * Per-user settings for the reservation management screen: the selected grid filters, two
 * substitution flags and the substitution grid height. Assigning a non-null single filter to
 * CurrentFilter replaces Filters with a one-entry selection. The height falls back to 200 whenever
 * the stored value is NaN.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using ObmeLor.Configuration;
using ObmeLor.Wpf;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class ReservationManagementUserSettings : IUserConfigurationSettings
    {
        [Obsolete]
        private CoreFilterDefinition _currentFilter;
        [Obsolete]
        public CoreFilterDefinition CurrentFilter
        {
            get => _currentFilter;
            set
            {
                if (value != null)
                    Filters = new DynamicGridSelectedFilterSettings(new List<ICoreFilterDefinition>() {value }, false, "");
            }
        }

        public DynamicGridSelectedFilterSettings Filters { get; set; } = new DynamicGridSelectedFilterSettings();


        public bool SubstituteFreeStockOnly { get; set; }

        public bool SubstituteUpdateStyle { get; set; }

        /// <summary>
        /// Returns 200 whenever the backing value is NaN, so a NaN assignment is never passed on to
        /// readers.
        /// </summary>
        public double SubstitutionGridHeight { get => !double.IsNaN(substitutionGridHeight) ? substitutionGridHeight : 200; set => substitutionGridHeight = value; }

        private double substitutionGridHeight = 200;
    }
}
