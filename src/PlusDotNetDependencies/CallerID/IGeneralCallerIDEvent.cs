/*
 * Late-bound (IDispatch) event interface that COM clients implement to receive caller ID
 * notifications. Each method is pinned to a dispatch ID from 20 to 27, and late-bound callers bind
 * by that number.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.CallerID
{
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [GuidAttribute("E4968BD0-F011-427A-BF4D-C8B0BC4FB33A")]
    public interface IGeneralCallerIDEvent
    {
        /// <summary>
        /// Late-bound clients call by these dispatch IDs, so renumbering any of them breaks
        /// existing event sinks.
        /// </summary>
        [DispId(20)]
        void Answered(LineInfo lineInfo);

        [DispId(21)]
        void DeviceStateChanged(DeviceState deviceState, string deviceIndex, int lineCount);

        [DispId(22)]
        void DigitDialed(LineInfo lineInfo, int digit);

        [DispId(23)]
        void HangUped(LineInfo lineInfo, int duration, string dialedNumber);

        [DispId(24)]
        void MissedCall(LineInfo lineInfo, int ringCount);

        [DispId(25)]
        void NumberDisplaied(LineInfo lineInfo, string number);

        [DispId(26)]
        void PickUped(LineInfo lineInfo);

        [DispId(27)]
        void Ringed(LineInfo lineInfo, int ringCount);
    }
}
