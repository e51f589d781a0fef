/*
 * Caller-ID through the Tilda all-lines recorder. Connect tears down any earlier recorder, closing
 * its port first when Port is not empty. It then creates a new recorder, wires its handlers and
 * calls AutoConnect, and success returns the DeviceName. Call data goes through
 * TildaKishHelper.ProcessCallLog under the device name. Connection changes raise
 * DeviceStateChanged with either DeviceName or Port, depending on which recorder callback fires.
 */
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.CallerID.TildaKish
{
    public class TildaRecorderCallerID : ICallerID
    {
        private TildaCIDHID.Record.TildaRecordAllLines _callerID;

        public event DeviceStateChangeHandler DeviceStateChanged;
        public event AnswereHandler Answered;
        public event PickUpHandler PickUped;
        public event HangUpHandler HangUped;
        public event DigitDialHandler DigitDialed;
        public event DisplayNumberHandler NumberDisplaied;
        public event RingHandler Ringed;
        public event MissedCallHandler MissedCall;

        public TildaRecorderCallerID()
        {
            // The constructor already tries to connect, and the result it returns is discarded.
            Connect(string.Empty);
        }


        private void ReciveData(TildaCIDHID.Public.CalllogDetail callogdetail, object mysender)
        {
            TildaKishHelper.ProcessCallLog(_callerID.DeviceName, callogdetail, Answered, PickUped, HangUped, DigitDialed, NumberDisplaied, Ringed, MissedCall);
        }

        private void standby(int trynumber, object mysender)
        {
            
        }

        private void disconnect(object mysender)
        {
            DeviceStateChanged?.Invoke(DeviceState.Disconnected, _callerID.DeviceName, _callerID.LineCount);
        }

        private void connect(object mysender)
        {
            DeviceStateChanged?.Invoke(DeviceState.Connected, _callerID.DeviceName, _callerID.LineCount);
        }

        public ActionResult Connect(string portNumber)
        {
            try
            {
                // The old recorder is closed and disposed before being replaced, so two recorders
                // are never open at once through this object.
                if (_callerID != null)
                {
                    if (this._callerID.Port != "")
                    {
                        this._callerID.closeport();
                    }

                    this._callerID.Dispose();
                    this._callerID = null;
                }

                _callerID = new TildaCIDHID.Record.TildaRecordAllLines();

                _callerID.AllRecDataReceive += ReciveData;
                _callerID.AllRecConnect += connect;
                _callerID.AllRecDisConnect += disconnect;
                _callerID.AllRecStandby += standby;
                _callerID.AllRecData += CallerID_AllRecData;

                if (_callerID.AutoConnect())
                {
                    return ActionResult.SuccessResult(_callerID.DeviceName);
                }

                return ActionResult.UnSuccessResult(string.Empty);
            }
            catch (System.Exception ex)
            {
                return ActionResult.UnSuccessResult(ex.Message);
            }
        }

        private void CallerID_AllRecData(string Datastr, object mysender)
        {
            // On this exact data string, Connected is raised using the sender's Port, where the
            // connect callback uses DeviceName.
            if (Datastr == "#Start EEE")
            {
                var callerID = (TildaCIDHID.Record.TildaRecordAllLines)mysender;

                DeviceStateChanged?.Invoke(DeviceState.Connected, callerID.Port, callerID.LineCount);
            }
        }

        /// <summary>
        /// Only the port is closed. The recorder object is kept and is disposed by the next
        /// Connect.
        /// </summary>
        public void Disconnect()
        {
            _callerID.closeport();
        }
    }
}
