/*
 * Connects to a HID caller-ID device through a Form, because the device object needs a window
 * handle and Windows device-change messages. Connect disposes any earlier device object and
 * creates a new one. It wires the connect, disconnect, standby and data handlers, then searches
 * for the device using the form's Handle. Device data is passed to TildaKishHelper.ProcessCallLog
 * with the product ID, and connection changes raise DeviceStateChanged with the product ID and
 * line count. The portNumber argument is not used.
 */
using System.Windows.Forms;
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.CallerID.TildaKish
{
    public class TildaKishHIDCallerID : Form, ICallerID
    {
        private TildaCIDHID.HID.HIDCallerID _callerID;
        
        public event DeviceStateChangeHandler DeviceStateChanged;
        public event AnswereHandler Answered;
        public event PickUpHandler PickUped;
        public event HangUpHandler HangUped;
        public event DigitDialHandler DigitDialed;
        public event DisplayNumberHandler NumberDisplaied;
        public event RingHandler Ringed;
        public event MissedCallHandler MissedCall;

        private void CallerID_onDataReceived(TildaCIDHID.Public.CalllogDetail callogdetail)
        {            
            TildaKishHelper.ProcessCallLog(_callerID.ProductID, callogdetail, Answered, PickUped, HangUped, DigitDialed, NumberDisplaied, Ringed, MissedCall);
        }

        private void CallerID_onStandby()
        {
         
        }

        private void CallerID_onDisConnect()
        {
            DeviceStateChanged?.Invoke(DeviceState.Disconnected, _callerID.ProductID, _callerID.LineCount);
        }

        private void CallerID_onConnect()
        {
            DeviceStateChanged?.Invoke(DeviceState.Connected, _callerID.ProductID, _callerID.LineCount);
        }

        /// <summary>
        /// Every message reaching the form is offered to the device object, so it can notice the
        /// device arriving or leaving. base.WndProc still runs, so normal form handling continues,
        /// and retval is not used afterwards.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            var retval = false;

            _callerID?.OnDeviceChange(m.Msg, m.WParam, m.LParam, ref retval);

            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            _callerID?.Dispose();
            base.Dispose(disposing);
        }

        public ActionResult Connect(string portNumber)
        {
            _callerID?.Dispose();
            _callerID = new TildaCIDHID.HID.HIDCallerID();

            _callerID.HIDConnect += CallerID_onConnect;
            _callerID.HIDDisConnect += CallerID_onDisConnect;
            _callerID.HIDStandby += CallerID_onStandby;
            _callerID.HIDDataReceived += CallerID_onDataReceived;

            // Reading Handle creates the form's window handle if none exists yet. A failed search
            // returns an unsuccessful result with an empty message.
            var result = _callerID.tryFindDevice(Handle);

            if (result)
            {
                return ActionResult.SuccessResult(_callerID.ProductID);
            }
            else
            {
                return ActionResult.UnSuccessResult("");
            }
        }

        public void Disconnect()
        {
            _callerID.Dispose();
        }
    }
}
