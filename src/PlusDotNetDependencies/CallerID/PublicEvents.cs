/*
 * Defines the COM-visible enums for line actions and device connection state. It also defines
 * eight delegate types whose parameter lists match the IGeneralCallerIDEvent methods one for one.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.CallerID
{
    [ComVisible(true)]
    [GuidAttribute("E078DC44-3861-4932-945B-9BC4766F0B40")]
    public enum LineAction
    {
        /// <summary>
        /// None is zero, so an unset LineAction field defaults to it.
        /// </summary>
        None = 0,
        PickUp = 1,
        Ring = 2,
        Answer = 3,
        HangUp = 4,
        DisplayNumber = 5,
        MissedCall = 6,
        DigitDial = 7
    }

    [ComVisible(true)]
    [GuidAttribute("7732524F-2CE6-4A2C-8959-F4A83A1D701E")]
    public enum DeviceState
    {       
        /// <summary>
        /// Connected is zero, so a default DeviceState value reads as connected, not disconnected.
        /// </summary>
        Connected = 0,
        Disconnected = 1,
    }
    
    /// <summary>
    /// Each delegate takes the same parameters as its matching event-interface method, so a
    /// handler's arguments can be passed to the COM sink unchanged.
    /// </summary>
    public delegate void DeviceStateChangeHandler(DeviceState deviceState, string deviceIndex, int lineCount);
    public delegate void PickUpHandler(LineInfo lineInfo);
    public delegate void AnswereHandler(LineInfo lineInfo);
    public delegate void HangUpHandler(LineInfo lineInfo, int duration, string dialedNumber);
    public delegate void DigitDialHandler(LineInfo lineInfo, int digit);
    public delegate void DisplayNumberHandler(LineInfo lineInfo, string number);
    public delegate void RingHandler(LineInfo lineInfo, int ringCount);
    public delegate void MissedCallHandler(LineInfo lineInfo, int ringCount);
}
