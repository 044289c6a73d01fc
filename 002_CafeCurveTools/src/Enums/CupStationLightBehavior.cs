/*
 * Four cup station light modes, from Disabled to FlashAndSteady.
 */
namespace CafeCurveTools.Enums
{
    public enum CupStationLightBehavior {
        Disabled,
        Flash,
        Steady,
        FlashAndSteady
    }
}
