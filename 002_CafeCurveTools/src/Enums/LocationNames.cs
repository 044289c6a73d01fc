/*
 * Location names, with ID as the only member.
 */
namespace CafeCurveTools.Enums
{
    public enum LocationNames
    {
        ID
    }
}
