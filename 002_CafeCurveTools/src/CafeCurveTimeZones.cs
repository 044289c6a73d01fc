/*
 * Offers a fixed list of IANA time zone identifiers, ordered from west to east, as a static array
 * for choosing a zone.
 */
namespace CafeCurveTools
{
    public class CafeCurveTimeZones
    {
        public static string[] UnixTimeZones = {
            "America/Anchorage",
            "America/Los_Angeles",
            "America/Denver",
            "America/Chicago",
            "America/New_York",
            "America/Glace_Bay",
            "America/Godthab",
            "Europe/London",
            "Europe/Rome"
        };
    }
}
