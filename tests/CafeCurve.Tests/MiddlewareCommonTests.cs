using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Middleware.Common;
using Middleware.DataModel.DTO.v2;
using Xunit;

namespace CafeCurve.Tests
{
    public class MiddlewareCommonTests
    {
        private static IConfiguration Configuration(Dictionary<string, string> settings)
        {
            return new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        }

        [Fact]
        public void ParseAddressTurnsAnAddressIntoAnAddressDto()
        {
            GeographyTools tools = new GeographyTools(Configuration(new Dictionary<string, string> { ["Middleware.Common:GoogleMaps.ApiKey"] = "key" }));

            AddressDTO address = tools.ParseAddressAsync("1600 Amphitheatre Pkwy, Mountain View, CA 94043, USA").Result;

            Assert.Equal(("1600 Amphitheatre Pkwy", "Mountain View", "CA", "94043", "USA"), (address.Address1, address.City, address.StateProvince, address.PostalCode, address.Country));
        }
    }
}
