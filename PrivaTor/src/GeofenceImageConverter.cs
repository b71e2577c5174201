/*
 * Maps each GPS location category to an icon image for display, and returns null when a category
 * has no icon in the lookup.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.WPF;

namespace PrivaTor
{
    public class GeoFenceImageConverter : AbstractConverter<GPSLocationType, ImageSource>
    {
        /// <summary>
        /// Four categories have icons here, and any other value of the enum falls through to null.
        /// </summary>
        private Dictionary<GPSLocationType, ImageSource> _images =
            new Dictionary<GPSLocationType, ImageSource>()
            {
                { GPSLocationType.Other, PRS.Shared.Lucide.map_pin },
                { GPSLocationType.Client, PRS.Shared.Lucide.warehouse },
                { GPSLocationType.ClientEmployee, PRS.Shared.Lucide.user },
                { GPSLocationType.ManualVerification, PRS.Shared.Lucide.pencil_ruler }
            };
        public override ImageSource? Convert(GPSLocationType value)
        {
            // TryGetValue avoids the exception that the indexer would throw for a missing key.
            if (_images.TryGetValue(value, out var image))
            {
                return image;
            }
            return null;
        }
    }
}
