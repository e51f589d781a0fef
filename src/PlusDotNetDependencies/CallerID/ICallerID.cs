/*
 * Contract shared by the caller-ID classes: events for line activity and device state, a Connect
 * that takes a port string and returns an ActionResult, and Disconnect.
 */
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.CallerID
{
    public interface ICallerID
    {
        event AnswereHandler Answered;
        event PickUpHandler PickUped;
        event HangUpHandler HangUped;
        event DigitDialHandler DigitDialed;
        event DisplayNumberHandler NumberDisplaied;
        event RingHandler Ringed;
        event MissedCallHandler MissedCall;
        event DeviceStateChangeHandler DeviceStateChanged;

        ActionResult Connect(string portNumber);

        void Disconnect();
    }
}
