/*
 * Repository of GPS trackers loaded through a filter supplied by the caller; its after-load step
 * only defers to the base.
 */
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using System;

namespace PRS.Avalonia;
public class GPSTrackerModel: CoreRepository<GPSTrackerModel, GPSTrackerShell, GPSTracker>
{
    public GPSTrackerModel(IModelHost host, Func<Filter<GPSTracker>> filter) : base(host, filter)
    {
    }

    protected override void AfterLoad(MultiQuery query)
    {
        base.AfterLoad(query);
    }
}
