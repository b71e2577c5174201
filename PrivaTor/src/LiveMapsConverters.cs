/*
 * Value converters for the live map. One offsets a marker by half its border size, one looks up
 * cached equipment thumbnails, and one colours equipment by whether its tracker appears among the
 * pings. The cache and the ping array are static and shared, so until they are filled these give
 * null or grey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Selnoto.Classes;
using ObmeLor.WPF;
using PRS.Shared;

namespace PrivaTor
{

    public class MarkerAlignmentConverter : AbstractConverter<Border, Thickness>
    {
        public override Thickness Convert(Border value)
        {
            // A null border gives zero offsets. For example, a border 40 wide and 20 high gives a
            // left offset of 20 and a top offset of 10.
            return new Thickness(value?.Width / 2 ?? 0.0, value?.Height / 2 ?? 0.0, 0, 0);
        }
    }
    public class EquipmentThumbnailConverter : AbstractConverter<Guid, BitmapImage?>
    {

        public static Dictionary<Guid, BitmapImage> Cache { get; set; } = new Dictionary<Guid, BitmapImage>();
        public override BitmapImage? Convert(Guid value)
        {
            // A null cache or an unknown ID yields null.
            if (Cache?.TryGetValue(value, out var image) ?? false)
            {
                return image;
            }
            return null;
        }
    }

    public class EquipmentColorConverter : AbstractConverter<Equipment, Color>
    {
        public static GPSTrackerLocation[] Pings { get; set; }

        public override Color Convert(Equipment value)
        {
            // Matches on tracker ID, so equipment shows light yellow if any ping carries the same
            // tracker ID. Null equipment or a null ping array gives light gray.
            if(value != null && (Pings?.Any(x => x.Tracker.ID == value.Tracker.ID) ?? false))
            {
                return Colors.LightYellow;
            }
            return Colors.LightGray;
        }
    }

}
