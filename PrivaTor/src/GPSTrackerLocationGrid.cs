/*
 * One-to-many grid of a GPSTracker's location records, limited at initialisation to entries from
 * the past day. Raw longitude, latitude and address columns are hidden in favour of a map action
 * column. Reconfiguration adds column selection, record counts and row filtering to the base
 * options.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor
{
    class GPSTrackerLocationGrid : DynamicOneToManyGrid<GPSTracker, GPSTrackerLocation>
    {


        private static List<GPSTrackerLocation> _cache;

        protected override void Init()
        {
            base.Init();
            // The cutoff is computed from DateTime.Now once, when Init runs, so it stays fixed
            // while the grid stays open.
            Criteria.Add(FilterBuilder.IsGreaterThanOrEqualTo(Filter<GPSTrackerLocation>.Where(x => x.Location.Timestamp), DateTime.Now.AddDays(-1)));

            HiddenColumns.Add(x => x.Location.Longitude);
            HiddenColumns.Add(x => x.Location.Latitude);
            HiddenColumns.Add(x => x.Location.Address);

            ActionColumns.Add(new DynamicMapColumn<GPSTrackerLocation>(this, x => x.Location, null));

        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.SelectColumns = true;
            options.RecordCount = true;
            options.FilterRows = true;
        }

    }
}
