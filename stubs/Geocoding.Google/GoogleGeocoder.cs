// Stand-in for the Geocoding.Google package (Google's geocoding service), which can't be reached here and which
// NuGet does not serve. It holds only the members that Middleware.Common.GeographyTools calls. It does not geocode:
// it works the address components out of the address text itself
// ("<number> <route>, <locality>, <state> <postal code>, <country>") and leaves Coordinates null.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Geocoding.Google
{
    public enum GoogleAddressType
    {
        StreetNumber,
        Route,
        Locality,
        PostalCode,
        AdministrativeAreaLevel1,
        Country
    }

    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class GoogleAddressComponent
    {
        public GoogleAddressComponent(GoogleAddressType type, string name)
        {
            Types = new[] { type };
            LongName = name;
            ShortName = name;
        }

        public GoogleAddressType[] Types { get; }
        public string LongName { get; }
        public string ShortName { get; }
    }

    public class GoogleAddress
    {
        public bool IsPartialMatch { get; set; }
        public Location Coordinates { get; set; }
        public GoogleAddressComponent[] Components { get; set; }
    }

    public class GoogleGeocoder
    {
        /// <summary>
        /// This stub ignores the key, whereas the real geocoder sends it with each request to
        /// Google's geocoding service.
        /// </summary>
        public GoogleGeocoder(string apiKey)
        {
        }

        /// <summary>
        /// No request is sent here, and IsPartialMatch only means fewer than six components were
        /// parsed, whereas the real geocoder takes that flag from Google's answer.
        /// </summary>
        public Task<IEnumerable<GoogleAddress>> GeocodeAsync(string address)
        {
            string[] parts = address.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            List<GoogleAddressComponent> components = new List<GoogleAddressComponent>();

            if (parts.Length > 0)
            {
                Match street = Regex.Match(parts[0], @"^(\d+\w*)\s+(.+)$");
                if (street.Success)
                {
                    components.Add(new GoogleAddressComponent(GoogleAddressType.StreetNumber, street.Groups[1].Value));
                    components.Add(new GoogleAddressComponent(GoogleAddressType.Route, street.Groups[2].Value));
                }
                else
                {
                    components.Add(new GoogleAddressComponent(GoogleAddressType.Route, parts[0]));
                }
            }
            if (parts.Length > 1)
            {
                components.Add(new GoogleAddressComponent(GoogleAddressType.Locality, parts[1]));
            }
            if (parts.Length > 2)
            {
                Match statePostal = Regex.Match(parts[2], @"^(\S+)\s+(.+)$");
                components.Add(new GoogleAddressComponent(GoogleAddressType.AdministrativeAreaLevel1, statePostal.Success ? statePostal.Groups[1].Value : parts[2]));
                if (statePostal.Success)
                {
                    components.Add(new GoogleAddressComponent(GoogleAddressType.PostalCode, statePostal.Groups[2].Value));
                }
            }
            if (parts.Length > 3)
            {
                components.Add(new GoogleAddressComponent(GoogleAddressType.Country, parts[3]));
            }

            IEnumerable<GoogleAddress> addresses = components.Count == 0 ? new GoogleAddress[0] : new[]
            {
                new GoogleAddress { IsPartialMatch = components.Count < 6, Components = components.ToArray() }
            };
            return Task.FromResult(addresses);
        }
    }
}
