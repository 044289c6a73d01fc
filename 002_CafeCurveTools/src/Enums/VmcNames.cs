/*
 * Names for vmc settings: cup sizes, on switches, four min/max step time pairs, temperature and
 * cup station controls, matching CafeCurveSettings fields.
 */
namespace CafeCurveTools.Enums
{
    public enum VmcNames { 
        cup1,
        cup2,
        disableMachine,
        eventsON,
        freeVend,
        minC1StepTime,
        maxC1StepTime,
        minC2StepTime,
        maxC2StepTime,
        minC3StepTime,
        maxC3StepTime,
        minC4StepTime,
        maxC4StepTime,
        setTemperature,
        setCupLight,
        setCupStation
    }
}
