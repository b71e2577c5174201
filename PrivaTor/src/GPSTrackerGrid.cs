using Selnoto.Classes;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    /// <summary>
    /// The GPS trackers list; the panel that hosts it sets its options.
    /// </summary>
    public class GPSTrackerGrid : DynamicDataGrid<GPSTracker>
    {
    }
}
