/*
 * Holds a geographic point with a time and an address, and computes great-circle distances between
 * points. DistanceTo narrows both locations' coordinates into PointF values, DistanceBetween turns
 * the angle between them into miles, and a UnitOfLength instance scales that figure into the
 * requested unit. Property setters raise OnPropertyChanged with old and new values only on a real
 * change, and CopyFrom goes through those setters.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text.Json.Serialization;

namespace ObmeLor.Core
{
    /// <summary>
    /// Each instance holds one multiplier from miles; the constructor is private, so the three
    /// static fields are the only units available.
    /// </summary>
    public class UnitOfLength
    {
        public static UnitOfLength Kilometers = new UnitOfLength(1.609344);
        public static UnitOfLength NauticalMiles = new UnitOfLength(0.8684);
        public static UnitOfLength Miles = new UnitOfLength(1);

        private readonly double _fromMilesFactor;

        private UnitOfLength(double fromMilesFactor)
        {
            _fromMilesFactor = fromMilesFactor;
        }

        /// <summary>
        /// Example: 69.09 miles with Kilometers gives 69.09 * 1.609344 ≈ 111.19, while Miles
        /// returns the input unchanged.
        /// </summary>
        public double ConvertFromMiles(double input)
        {
            return input * _fromMilesFactor;
        }
    }
    
    public class Location : EnclosedEntity
    {
        private double _longitude;
        private double _latitude;
        private DateTime _timestamp;
        private string _address;

        [DoubleEditor(Editable = Editable.Hidden, Visible = Visible.Optional)]
        public double Longitude
        {
            get => _longitude;
            set
            {
                if (_longitude == value) return;
                var before = Longitude;
                _longitude = value;
                var after = Longitude;
                OnPropertyChanged(nameof(Longitude), before, after);
            }
        }

        [DoubleEditor(Editable = Editable.Hidden, Visible = Visible.Optional)]
        public double Latitude
        {
            get => _latitude;
            set
            {
                if (_latitude == value) return;
                var before = Latitude;
                _latitude = value;
                var after = Latitude;
                OnPropertyChanged(nameof(Latitude), before, after);
            }
        }

        [DateTimeEditor(Editable = Editable.Hidden, Visible = Visible.Optional)]
        public DateTime Timestamp
        {
            get => _timestamp;
            set
            {
                if (DateTime.Equals(_timestamp, value)) return;
                var before = Timestamp;
                _timestamp = value;
                var after = Timestamp;
                OnPropertyChanged(nameof(Timestamp), before, after);
            }
        }

        [TextBoxEditor(Editable = Editable.Hidden, Visible = Visible.Optional)]
        public string Address
        {
            get => _address;
            set
            {
                if (String.Equals(_address, value, StringComparison.Ordinal)) return;
                var before = Address;
                _address = value;
                var after = Address;
                OnPropertyChanged(nameof(Address), before, after);
            }
        }

        /// <summary>
        /// Spherical law of cosines on degree coordinates, with X as longitude and Y as latitude.
        /// Rounding can push the cosine sum just past 1 for nearly identical points, so it is
        /// clamped to the valid range before Acos.
        /// </summary>
        public static double DistanceBetween(PointF from, PointF to, UnitOfLength unitOfLength)
        {                
            double lat1 = from.Y * Math.PI / 180.0;
            double lat2 = to.Y * Math.PI / 180.0;
                
            // The sign of the difference does not matter, because the cosine below gives the same
            // value either way.
            float longitudeDifference = from.X - to.X;
            double lnDelta = longitudeDifference * Math.PI / 180.0;
                
            // Trace for from (0,0) to (1,0): both latitudes are 0, so the sum is 0 + 1 * 1 *
            // cos(0.017453) ≈ 0.99985, and Acos gives back 0.017453 radians.
            double result = Math.Sin(lat1) * Math.Sin(lat2) +
                            Math.Cos(lat1) * Math.Cos(lat2) * Math.Cos(lnDelta);
            result = Math.Acos(Math.Clamp(result, -1.0, 1.0));
                
            // Continuing the trace, 0.017453 radians becomes 1 degree, and 1 * 60 * 1.1515 gives
            // 69.09 miles before the unit conversion.
            result = result * 180.0 / Math.PI;
            result = result * 60.0 * 1.1515;

            return unitOfLength.ConvertFromMiles(result);
        }

        /// <summary>
        /// PointF holds floats, so both locations' doubles are cast down before the distance is
        /// computed; longitude goes into X and latitude into Y to match DistanceBetween.
        /// </summary>
        public double DistanceTo(Location location, UnitOfLength unitOfLength)
        {
            return DistanceBetween(new PointF((float) this.Longitude, (float) this.Latitude), new PointF((float) location.Longitude, (float) location.Latitude), unitOfLength);
        }
        
        /// <summary>
        /// Only these four values are copied, each through its setter, so only the ones that
        /// actually differ raise change notifications.
        /// </summary>
        public void CopyFrom(Location location)
        {
            this.Longitude = location.Longitude;
            this.Latitude = location.Latitude;
            this.Timestamp = location.Timestamp;
            this.Address = location.Address;
        }
        
    }
}
