/*
 * Exposes the company name, the logo and the delivery geofence for one company information row.
 * The logo bytes come from the parent model by logo ID. The geofence JSON is parsed on first use
 * and cached in a field.
 */
using System;
using System.Linq;
using ObmeLor.Avalonia;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class CompanyInformationShell : Shell<CompanyInformationModel, CompanyInformation>
    {
        public String CompanyName
        {
            get => Get<String>();
            set => Set(value);
        }

        public Guid LogoID => Get<Guid>();
        public byte[] Logo => Parent.GetImageSource(LogoID);
        
        /// <summary>
        /// Caches the parsed geofence between reads of Geofence.
        /// </summary>
        private GeoFenceDefinition? _geofence = null;

        public GeoFenceDefinition? Geofence
        {
            get
            {
                string value = Get<string>();
                // Parsing happens only when nothing is cached or the cached fence has no
                // coordinates. It also requires the text to be longer than the JSON for an empty
                // coordinate list; shorter text leaves the cache as it was, possibly null. A null
                // parse result is replaced by an empty definition.
                if (_geofence == null || !_geofence.Coordinates.Any())
                {
                    if(value.Length > @"{""Coordinates"":[]}".Length)
                        _geofence = Serialization.Deserialize<GeoFenceDefinition>(value) ?? new GeoFenceDefinition();
                }
                return _geofence;
            }
        }

        protected override void ConfigureColumns(ShellColumns<CompanyInformationModel, CompanyInformation> columns)
        {
            columns
                .Map(nameof(Geofence), x => x.DeliveryAddress.Geofence)
                .Map(nameof(CompanyName), x => x.CompanyName)
                .Map(nameof(LogoID), x => x.Logo.ID);
        }
    }
}
