/*
 * Two level names, one per cup: cup1Water and cup2Water.
 */
namespace CafeCurveTools.Enums
{
    public enum LevelNames
    {
        cup1Water,
        cup2Water
    }
}
