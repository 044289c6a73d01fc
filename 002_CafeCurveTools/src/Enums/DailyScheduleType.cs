/*
 * Two schedule kinds, named freeTime and disaTime.
 */
namespace CafeCurveTools.Enums
{
    public enum DailyScheduleType
    {
        freeTime,
        disaTime
    }
}
