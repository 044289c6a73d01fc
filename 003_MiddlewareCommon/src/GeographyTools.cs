/*
 * Turns a free-form address string into an AddressDTO by geocoding it with Google's API, using a
 * key that the constructor requires from the Middleware.Common configuration section.
 * ParseAddressAsync prefers the first result Google does not flag as a partial match and maps its
 * components onto the DTO. When every result is partial, it walks them in order and keeps the
 * first one that yields a street line, city, state or province, postal code and nonzero
 * coordinates. The result is null when nothing qualifies.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Geocoding.Google;
using Middleware.DataModel.DTO.v2;
using Microsoft.Extensions.Configuration;

namespace Middleware.Common
{
    public class GeographyTools
    {
        string googleMapsApiKey = string.Empty;

        public GeographyTools(IConfiguration configuration)
        {
            IConfigurationSection section = configuration.GetSection("Middleware.Common");
            if (section != null)
            {
                googleMapsApiKey = section["GoogleMaps.ApiKey"];

                // Throwing here means an instance without a usable key is never created.
                if (string.IsNullOrEmpty(googleMapsApiKey)) { throw new Exception("GoogleMaps.ApiKey key not present or empty in Middleware.Common section of configuration file."); }
            }
            else
            {
                throw new Exception("Unable to read configuration: Middleware.Common section not present in configuration file.");
            }
        }

        /// <summary>
        /// Parses an address string and converts it to an AddressDTO object.
        /// </summary>
        /// <param name="address">A string containing an address. May be incomplete (e.g. without addres1, country, etc.)</param>
        /// <returns>An AddressDTO object containing an address derived from the supplied address string.</returns>
        public async Task<AddressDTO> ParseAddressAsync(string address)
        {
            AddressDTO output = null;

            // A new geocoder is built for each call, carrying the key read from configuration.
            GoogleGeocoder geocoder = new GoogleGeocoder(googleMapsApiKey);

            var addresses = await geocoder.GeocodeAsync(address);

            string streetNumber = string.Empty;
            string streetName = string.Empty;

            // figure out address from Google Geocoder results
            GoogleAddress addr = addresses.Where(x => x.IsPartialMatch == false).FirstOrDefault();
            // addr is the first full match in Google's order; any later full matches are ignored.
            if (addr != null)
            {
                #region Found geocoder results

                output = new AddressDTO();

                // Coordinates are converted from double to decimal for the DTO; without
                // coordinates, latitude and longitude keep the DTO's defaults.
                if (addr.Coordinates != null)
                {
                    output.Latitude = (decimal)addr.Coordinates.Latitude;
                    output.Longitude = (decimal)addr.Coordinates.Longitude;
                }
                if (addr.Components != null)
                {
                    foreach (var comp in addr.Components)
                    {
                        // Each component is classified only by its first listed type, so a
                        // component whose first type is not one of these six contributes nothing.
                        switch (comp.Types.First())
                        {
                            case GoogleAddressType.StreetNumber:
                                streetNumber = comp.LongName;
                                break;
                            case GoogleAddressType.Route:
                                streetName = comp.LongName;
                                break;
                            case GoogleAddressType.Locality:
                                output.City = comp.LongName;
                                break;
                            case GoogleAddressType.PostalCode:
                                // Postal code and state use Google's short name, for example a
                                // two-letter state code, while city, country and the street parts
                                // use the long name.
                                output.PostalCode = comp.ShortName;
                                break;
                            case GoogleAddressType.AdministrativeAreaLevel1:
                                output.StateProvince = comp.ShortName;
                                break;
                            case GoogleAddressType.Country:
                                output.Country = comp.LongName;
                                break;
                        }
                    }
                }

                // In the full-match branch the street line is always set, even when parts are
                // missing: with only a route "Main St" it becomes " Main St", and with neither it
                // is a single space.
                output.Address1 = streetNumber + " " + streetName;

                #endregion
            }
            else
            {
                #region Check if it's a list of partial results; if so, use the one with the most complete data.

                foreach (var partialAddress in addresses)
                {
                    // Each candidate starts from a new DTO and cleared street parts, so values
                    // from an earlier rejected result cannot carry over.
                    output = new AddressDTO();
                    streetNumber = string.Empty;
                    streetName = string.Empty;

                    if (partialAddress.Coordinates != null)
                    {
                        output.Latitude = (decimal)partialAddress.Coordinates.Latitude;
                        output.Longitude = (decimal)partialAddress.Coordinates.Longitude;
                    }
                    if (partialAddress.Components != null)
                    {
                        foreach (var comp in partialAddress.Components)
                        {
                            switch (comp.Types.First())
                            {
                                case GoogleAddressType.StreetNumber:
                                    streetNumber = comp.LongName;
                                    break;
                                case GoogleAddressType.Route:
                                    streetName = comp.LongName;
                                    break;
                                case GoogleAddressType.Locality:
                                    output.City = comp.LongName;
                                    break;
                                case GoogleAddressType.PostalCode:
                                    output.PostalCode = comp.ShortName;
                                    break;
                                case GoogleAddressType.AdministrativeAreaLevel1:
                                    output.StateProvince = comp.ShortName;
                                    break;
                                case GoogleAddressType.Country:
                                    output.Country = comp.LongName;
                                    break;
                            }
                        }
                    }

                    // Unlike the full-match branch, the street line is set only when both the
                    // number and the name were found.
                    if (!string.IsNullOrEmpty(streetNumber) && !string.IsNullOrEmpty(streetName))
                    {
                        output.Address1 = streetNumber + " " + streetName;
                    }

                    // A candidate is accepted only when all six values are present; for example a
                    // result with city, state and postal code but no street number fails here and
                    // is discarded.
                    if (!string.IsNullOrEmpty(output.Address1) &&
                        !string.IsNullOrEmpty(output.City) &&
                        !string.IsNullOrEmpty(output.StateProvince) &&
                        !string.IsNullOrEmpty(output.PostalCode) &&
                        output.Longitude !=0 &&
                        output.Latitude != 0)
                    {
                        break;
                    }

                    // Rejected candidates are cleared, so after the loop output is either the
                    // first complete candidate or null, including when Google returned no results
                    // at all.
                    output = null;
                }

                #endregion
            }

            return output;
        }
    }
}
