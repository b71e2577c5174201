/*
 * GeoFence entity whose rows are produced from a union of company information, jobs, suppliers and
 * employees. GeoFenceUnionGenerator, attached through the AutoEntity attribute, maps each source's
 * address fields onto the IGeoFence columns. It keeps only rows whose geofence text is not empty
 * and stamps each row with a GPSLocationType naming its source. The GeoFence class holds the
 * mapped values with the same change-notification setters as the other entities.
 */
using ObmeLor.Core;

using System;

namespace Selnoto.Classes
{
    /// <summary>
    /// Each of the four sources maps Code, Name, Street, City, State, PostCode, Latitude, Longitude
    /// and Geofence, and sets Type as a constant, so the union rows share one column layout.
    /// </summary>
    public class GeoFenceUnionGenerator : AutoEntityUnionGenerator<IGeoFence>
    {
        protected override void Configure()
        {
            // Company information passes only when its delivery address has a non-empty geofence.
            // It has no code of its own, so each such row gets the constant code OFFICE and type
            // Office, and its company name becomes Name.
            this.AddTable<CompanyInformation>(null).WithFilter(FilterBuilder.IsNotEqualTo(Filter<CompanyInformation>.Where(x => x.DeliveryAddress.Geofence), ""))
                .AddConstant(x => x.Code, "OFFICE")
                .AliasField(x => x.Name, x => x.CompanyName)
                .AliasField(x => x.Street, x => x.DeliveryAddress.Street)
                .AliasField(x => x.City, x => x.DeliveryAddress.City)
                .AliasField(x => x.State, x => x.DeliveryAddress.State)
                .AliasField(x => x.PostCode, x => x.DeliveryAddress.PostCode)
                .AliasField(x => x.Latitude, x => x.DeliveryAddress.Location.Latitude)
                .AliasField(x => x.Longitude, x => x.DeliveryAddress.Location.Longitude)
                .AliasField(x => x.Geofence, x => x.DeliveryAddress.Geofence)
                .AddConstant(x => x.Type, GPSLocationType.Office);
            // Jobs need both a non-empty site geofence and an active job status, so a job with a
            // geofence drops out once its status is inactive. The job number becomes the code.
            this.AddTable<Job>(null).WithFilter(FilterBuilder.IsEqualTo(FilterBuilder.IsNotEqualTo(Filter<Job>.Where(x => x.SiteAddress.Geofence), "").And(X => X.JobStatus.Active), true))
                .AliasField(x => x.Code, x => x.JobNumber)
                .AliasField(x => x.Name, x => x.Name)
                .AliasField(x => x.Street, x => x.SiteAddress.Street)
                .AliasField(x => x.City, x => x.SiteAddress.City)
                .AliasField(x => x.State, x => x.SiteAddress.State)
                .AliasField(x => x.PostCode, x => x.SiteAddress.PostCode)
                .AliasField(x => x.Latitude, x => x.SiteAddress.Location.Latitude)
                .AliasField(x => x.Longitude, x => x.SiteAddress.Location.Longitude)
                .AliasField(x => x.Geofence, x => x.SiteAddress.Geofence)
                .AddConstant(x => x.Type, GPSLocationType.Job);
            // Suppliers use their delivery address and their own code, and only a non-empty
            // delivery geofence lets a row through.
            this.AddTable<Supplier>(null).WithFilter(FilterBuilder.IsNotEqualTo(Filter<Supplier>.Where(x => x.Delivery.Geofence), ""))
                .AliasField(x => x.Code, x => x.Code)
                .AliasField(x => x.Name, x => x.Name)
                .AliasField(x => x.Street, x => x.Delivery.Street)
                .AliasField(x => x.City, x => x.Delivery.City)
                .AliasField(x => x.State, x => x.Delivery.State)
                .AliasField(x => x.PostCode, x => x.Delivery.PostCode)
                .AliasField(x => x.Latitude, x => x.Delivery.Location.Latitude)
                .AliasField(x => x.Longitude, x => x.Delivery.Location.Longitude)
                .AliasField(x => x.Geofence, x => x.Delivery.Geofence)
                .AddConstant(x => x.Type, GPSLocationType.Supplier);
            // Employees map from the Address fields with their own code and name; a row appears
            // only when that address has a non-empty geofence.
            this.AddTable<Employee>(null).WithFilter(FilterBuilder.IsNotEqualTo(Filter<Employee>.Where(x => x.Address.Geofence), ""))
                .AliasField(x => x.Code, x => x.Code)
                .AliasField(x => x.Name, x => x.Name)
                .AliasField(x => x.Street, x => x.Address.Street)
                .AliasField(x => x.City, x => x.Address.City)
                .AliasField(x => x.State, x => x.Address.State)
                .AliasField(x => x.PostCode, x => x.Address.PostCode)
                .AliasField(x => x.Latitude, x => x.Address.Location.Latitude)
                .AliasField(x => x.Longitude, x => x.Address.Location.Longitude)
                .AliasField(x => x.Geofence, x => x.Address.Geofence)
                .AddConstant(x => x.Type, GPSLocationType.Employee);
        }

        /// <summary>
        /// The union is requested as distinct rows.
        /// </summary>
        public override Boolean Distinct => true;

        /// <summary>
        /// Union rows are identified by the ID column alone.
        /// </summary>
        public override Column<IGeoFence>[] IDColumns =>
        [
            new Column<IGeoFence>(x => x.ID)
        ];
    }

    /// <summary>
    /// Changes are tracked under GPSTrackerLocation and licensing falls under GPSTrackerLicense;
    /// AutoEntity ties this entity to the generator above.
    /// </summary>
    [UserTracking(typeof(GPSTrackerLocation))]
    [AutoEntity(typeof(GeoFenceUnionGenerator))]
    public class GeoFence : Entity, IRemotable, IPersistent, IGeoFence, ILicense<GPSTrackerLicense>
    {
        /// <summary>
        /// Backing fields, read and written only through GetValue and SetValue in the accessors.
        /// </summary>
        private string code;
        private string name;
        private string street;
        private string city;
        private string state;
        private string country;
        private string postCode;
        private double latitude;
        private double longitude;
        private string geofence;
        private GPSLocationType type;

        /// <summary>
        /// For company rows this holds the constant OFFICE; for jobs it holds the job number.
        /// </summary>
        public string Code
        {
            get
            {
                return this.GetValue<string>(typeof(string), ref this.code, nameof(Code));
            }
            set
            {
                // Ordinal check on the raw field; equal text returns early with no SetValue and no
                // event, and a case change still counts.
                if (string.Equals(this.code, value, StringComparison.Ordinal))
                    return;
                // The old and new values are both read through the getter around SetValue, so the
                // event reports what the getter sees.
                var obj1 = (object)this.Code;
                this.SetValue<string>(typeof(string), ref this.code, "Code", value);
                var obj2 = (object)this.Code;
                this.OnPropertyChanged("Code", obj1, obj2);
            }
        }

        public string Name
        {
            get
            {
                return this.GetValue<string>(typeof(string), ref this.name, nameof(Name));
            }
            set
            {
                if (string.Equals(this.name, value, StringComparison.Ordinal))
                    return;
                var obj1 = (object)this.Name;
                this.SetValue<string>(typeof(string), ref this.name, "Name", value);
                var obj2 = (object)this.Name;
                this.OnPropertyChanged("Name", obj1, obj2);
            }
        }

        public string Street
        {
            get
            {
                return this.GetValue<string>(typeof(string), ref this.street, nameof(Street));
            }
            set
            {
                if (string.Equals(this.street, value, StringComparison.Ordinal))
                    return;
                var obj1 = (object)this.Street;
                this.SetValue<string>(typeof(string), ref this.street, "Street", value);
                var obj2 = (object)this.Street;
                this.OnPropertyChanged("Street", obj1, obj2);
            }
        }

        public string City
        {
            get
            {
                return this.GetValue<string>(typeof(string), ref this.city, nameof(City));
            }
            set
            {
                if (string.Equals(this.city, value, StringComparison.Ordinal))
                    return;
                var obj1 = (object)this.City;
                this.SetValue<string>(typeof(string), ref this.city, "City", value);
                var obj2 = (object)this.City;
                this.OnPropertyChanged("City", obj1, obj2);
            }
        }

        public string State
        {
            get
            {
                return this.GetValue<string>(typeof(string), ref this.state, nameof(State));
            }
            set
            {
                if (string.Equals(this.state, value, StringComparison.Ordinal))
                    return;
                var obj1 = (object)this.State;
                this.SetValue<string>(typeof(string), ref this.state, "State", value);
                var obj2 = (object)this.State;
                this.OnPropertyChanged("State", obj1, obj2);
            }
        }

        public string Country
        {
            get
            {
                return this.GetValue<string>(typeof(string), ref this.country, nameof(Country));
            }
            set
            {
                if (string.Equals(this.country, value, StringComparison.Ordinal))
                    return;
                var obj1 = (object)this.Country;
                this.SetValue<string>(typeof(string), ref this.country, "Country", value);
                var obj2 = (object)this.Country;
                this.OnPropertyChanged("Country", obj1, obj2);
            }
        }

        public string PostCode
        {
            get
            {
                return this.GetValue<string>(typeof(string), ref this.postCode, nameof(PostCode));
            }
            set
            {
                if (string.Equals(this.postCode, value, StringComparison.Ordinal))
                    return;
                var obj1 = (object)this.PostCode;
                this.SetValue<string>(typeof(string), ref this.postCode, "PostCode", value);
                var obj2 = (object)this.PostCode;
                this.OnPropertyChanged("PostCode", obj1, obj2);
            }
        }

        /// <summary>
        /// Filled from the source address's Location.Latitude; Longitude comes from
        /// Location.Longitude in the same way.
        /// </summary>
        public double Latitude
        {
            get
            {
                return this.GetValue<double>(typeof(double), ref this.latitude, nameof(Latitude));
            }
            set
            {
                // Plain double equality treats 0.0 and -0.0 as equal, so switching between them is
                // ignored, while NaN never equals itself, so setting NaN over NaN still runs
                // SetValue and raises the event.
                if (this.latitude == value)
                    return;
                var obj1 = (object)this.Latitude;
                this.SetValue<double>(typeof(double), ref this.latitude, "Latitude", value);
                var obj2 = (object)this.Latitude;
                this.OnPropertyChanged("Latitude", obj1, obj2);
            }
        }

        public double Longitude
        {
            get
            {
                return this.GetValue<double>(typeof(double), ref this.longitude, nameof(Longitude));
            }
            set
            {
                if (this.longitude == value)
                    return;
                var obj1 = (object)this.Longitude;
                this.SetValue<double>(typeof(double), ref this.longitude, "Longitude", value);
                var obj2 = (object)this.Longitude;
                this.OnPropertyChanged("Longitude", obj1, obj2);
            }
        }

        /// <summary>
        /// Holds the geofence text from the source address; the generator only emits rows where
        /// that text is not empty.
        /// </summary>
        public string Geofence
        {
            get
            {
                return this.GetValue<string>(typeof(string), ref this.geofence, nameof(Geofence));
            }
            set
            {
                if (string.Equals(this.geofence, value, StringComparison.Ordinal))
                    return;
                var obj1 = (object)this.Geofence;
                this.SetValue<string>(typeof(string), ref this.geofence, "Geofence", value);
                var obj2 = (object)this.Geofence;
                this.OnPropertyChanged("Geofence", obj1, obj2);
            }
        }

        /// <summary>
        /// Set by the generator's AddConstant to Office, Job, Supplier or Employee, naming the
        /// source table of the row.
        /// </summary>
        public GPSLocationType Type
        {
            get
            {
                return this.GetValue<GPSLocationType>(typeof(GPSLocationType), ref this.type, nameof(Type));
            }
            set
            {
                // Enum comparison; assigning the same GPSLocationType returns without an event.
                if (this.type == value)
                    return;
                var obj1 = (object)this.Type;
                this.SetValue<GPSLocationType>(typeof(GPSLocationType), ref this.type, "Type", value);
                var obj2 = (object)this.Type;
                this.OnPropertyChanged("Type", obj1, obj2);
            }
        }
    }
}
