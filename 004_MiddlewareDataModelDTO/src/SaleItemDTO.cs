/*
 * One sold product line: code, name, quantity and price.
 */
namespace Middleware.DataModel.DTO.v2
{
    public class SaleItemDTO
    {
        public decimal Price { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public int Quantity { get; set; }
    }
}
