/*
 * Message type values; Message, the only member, has the value 0.
 */
namespace CafeCurveTools.Enums
{
    public enum MessageTypes
    {
        Message
    }
}
