/*
 * Operator contact name and phone number, stored as plain strings.
 */
namespace CafeCurveTools.Entities
{
    public class OperatorDetails
    {
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
    }
}
