/*
 * Holds one marker for a map. Position and label are dependency properties, so they can be bound
 * and give change notification, while the remaining members are plain auto-properties that are set
 * directly.
 */
using System;
using System.Windows;

namespace ObmeLor.Wpf
{
    public class MapMarker : DependencyObject
    {
        public Guid ID { get; set; }
        
        /// <summary>
        /// Coordinates are stored as text; nothing here checks that they parse as numbers.
        /// </summary>
        private static readonly DependencyProperty LatitudeProperty = DependencyProperty.Register("Latitude", typeof(string), typeof(MapMarker));

        public string Latitude
        {
            get => GetValue(LatitudeProperty) as string;
            set => SetValue(LatitudeProperty, value);
        }

        private static readonly DependencyProperty LongitudeProperty = DependencyProperty.Register("Longitude", typeof(string), typeof(MapMarker));

        public string Longitude
        {
            get => GetValue(LongitudeProperty) as string;
            set => SetValue(LongitudeProperty, value);
        }

        private static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(string), typeof(MapMarker));

        public string Label
        {
            get => GetValue(LabelProperty) as string;
            set => SetValue(LabelProperty, value);
        }

        /// <summary>
        /// Unlike Latitude, Longitude and Label, this property and those after it raise no change
        /// notification when set.
        /// </summary>
        public string Description { get; set; }

        public DateTime Updated { get; set; }

        public string UpdatedBy { get; set; }

        public string DeviceID { get; set; }

        public System.Windows.Media.Brush Background { get; set; }
    }
}
