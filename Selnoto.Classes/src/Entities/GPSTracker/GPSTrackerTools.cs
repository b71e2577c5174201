/*
 * Defines an internal helper whose Decode splits a tracker payload at each "0255" marker,
 * discarding empty pieces, and returns an array built from a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnoto.Classes.Entities.GPSTracker
{
    internal class GPSTrackerTools
    {
        public String[] Decode(String payload)
        {
            var result = new List<String>();
            // Split is called on payload directly, so a null payload throws
            // NullReferenceException.
            foreach (var msg in payload.Split(new String[] { "0255" }, StringSplitOptions.RemoveEmptyEntries))
            {
            }
            return result.ToArray();
        }
    }
}
