/*
 * Postal address with decimal latitude and longitude. It is a plain data carrier with settable
 * properties and no behaviour.
 */
namespace Middleware.DataModel.DTO.v2
{
    public class AddressDTO
    {
        public string Address1 { get; set; }
        public string City { get; set; }
        public string StateProvince { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
    }
}
