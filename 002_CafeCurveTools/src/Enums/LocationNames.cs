namespace CafeCurveTools.Enums
{
    public enum LocationNames
    {
        machineID
    }
}
