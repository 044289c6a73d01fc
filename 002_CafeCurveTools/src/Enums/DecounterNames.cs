/*
 * Three decounter names: brewer waste, paper roll and water filter.
 */
namespace CafeCurveTools.Enums
{
    public enum DecounterNames
    {
        decounterBrewerWaste,
        decounterPaperRoll,
        decounterWaterfilter
    }
}
