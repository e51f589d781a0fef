/*
 * Combines several caller-ID devices of different kinds behind one COM-visible object that raises
 * a single set of events. Connect builds a driver for the requested device type and connects it to
 * a port. It then records the driver's reported device ID against an index chosen by the caller
 * and subscribes the private handlers to all of the driver's events. Every handler except the
 * device-state one replaces LineInfo.DeviceID with that index before re-raising, so listeners
 * identify lines by the numbers they passed to Connect. Disconnect tears down every driver at once
 * and empties both maps.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.CallerID
{
    /// <summary>
    /// COM clients receive the public events below through the IGeneralCallerIDEvent source
    /// interface.
    /// </summary>
    [Guid("7A9F29AE-07EC-40BB-BC8D-B6521EC9AE0B")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IGeneralCallerIDEvent))]
    [ComVisible(true)]
    public class GeneralCallerID : IGeneralCallerID
    {
        #region Fields
        /// <summary>
        /// Maps a driver's own device ID to the index the caller gave Connect. The handlers use it
        /// to rewrite LineInfo.DeviceID. Connect fills it together with _callerIDs, and Disconnect
        /// clears both together.
        /// </summary>
        private readonly Dictionary<string, int> _keyMapper = new Dictionary<string, int>();
        /// <summary>
        /// Connected drivers keyed by the same device ID as _keyMapper, kept so Disconnect can
        /// reach each one.
        /// </summary>
        private readonly Dictionary<string, ICallerID> _callerIDs = new Dictionary<string, ICallerID>();
        #endregion

        #region Events
        /// <summary>
        /// Line events arrive here with DeviceID already translated to the Connect index, for
        /// example "2" rather than the driver's own ID.
        /// </summary>
        public event AnswereHandler Answered;

        public event PickUpHandler PickUped;

        public event HangUpHandler HangUped;

        public event DigitDialHandler DigitDialed;

        public event DisplayNumberHandler NumberDisplaied;

        public event RingHandler Ringed;

        public event MissedCallHandler MissedCall;

        /// <summary>
        /// Passed through unchanged, so its device identifier is whatever the driver supplies, not
        /// a translated index.
        /// </summary>
        public event DeviceStateChangeHandler DeviceStateChanged;

        #endregion

        #region Methods
        /// <summary>
        /// Rejects an index that is already in use before any driver is created or connected, so
        /// one index never maps to two devices.
        /// </summary>
        public Tools.ActionResult Connect(int callerIDType, string portNumber, int index)
        {
            if (_keyMapper.ContainsValue(index))
                return Tools.ActionResult.UnSuccessResult("کلید موجود است");
            ICallerID callerID;
            // Any type outside the four handled cases throws NotSupportedException instead of
            // returning a failed result.
            switch ((CallerIDType)callerIDType)
            {
                case CallerIDType.ManshourSimin:
                    // This device type uses a shared Instance rather than a new driver object.
                    callerID = Manshour.MT.Instance;
                    break;
                case CallerIDType.TildaHID:
                    callerID = new CallerID.TildaKish.TildaKishHIDCallerID();
                    break;
                case CallerIDType.TildaRecorder:
                    callerID = new CallerID.TildaKish.TildaRecorderCallerID();
                    break;
                case CallerIDType.Segal:
                    callerID = new GeneralSrial.GeneralSrialCallerID();
                    break;
                default:
                    throw new NotSupportedException();
            }
            // The driver's Connect result carries the device ID in Result on success, and that ID
            // becomes the key in both maps.
            Tools.ActionResult result = callerID.Connect(portNumber);
            if (!result.IsSuccess)
                return Tools.ActionResult.UnSuccessResult(result.Message);
            string deviceID = result.Result;
            // The mapping is added before the handlers are attached, so an event raised right
            // after subscription can already be translated. If the same device ID is already
            // present, Add throws and no handlers are attached.
            _keyMapper.Add(deviceID, index);
            callerID.Answered += OnCallerID_Answered;
            callerID.DeviceStateChanged += OnCallerID_DeviceStateChanged;
            callerID.DigitDialed += OnCallerID_DigitDialed;
            callerID.HangUped += OnCallerID_HangUped;
            callerID.MissedCall += OnCallerID_MissedCall;
            callerID.NumberDisplaied += OnCallerID_NumberDisplaied;
            callerID.PickUped += OnCallerID_PickUped;
            callerID.Ringed += OnCallerID_Ringed;
            _callerIDs.Add(deviceID, callerID);
            return Tools.ActionResult.SuccessResult();
        }

        /// <summary>
        /// After this returns, both maps are empty and every index can be passed to Connect again.
        /// </summary>
        public void Disconnect()
        {
            foreach (KeyValuePair<string, ICallerID> callerID in _callerIDs)
            {
                // Each driver is disconnected before its handlers are removed, so events it raises
                // while shutting down are still forwarded.
                callerID.Value.Disconnect();
                callerID.Value.Answered -= OnCallerID_Answered;
                callerID.Value.DeviceStateChanged -= OnCallerID_DeviceStateChanged;
                callerID.Value.DigitDialed -= OnCallerID_DigitDialed;
                callerID.Value.HangUped -= OnCallerID_HangUped;
                callerID.Value.MissedCall -= OnCallerID_MissedCall;
                callerID.Value.NumberDisplaied -= OnCallerID_NumberDisplaied;
                callerID.Value.PickUped -= OnCallerID_PickUped;
                callerID.Value.Ringed -= OnCallerID_Ringed;
            }
            _callerIDs.Clear();
            _keyMapper.Clear();
            GC.Collect();
        }

        private void OnCallerID_Ringed(LineInfo lineInfo, int ringCount)
        {
            // A device ID that is not in _keyMapper throws KeyNotFoundException here, and the
            // event is not forwarded. The same holds for every line handler below.
            lineInfo.DeviceID = _keyMapper[lineInfo.DeviceID].ToString();
            Ringed?.Invoke(lineInfo, ringCount);
        }

        private void OnCallerID_PickUped(LineInfo lineInfo)
        {
            lineInfo.DeviceID = _keyMapper[lineInfo.DeviceID].ToString();
            PickUped?.Invoke(lineInfo);
        }

        private void OnCallerID_NumberDisplaied(LineInfo lineInfo, string number)
        {
            lineInfo.DeviceID = _keyMapper[lineInfo.DeviceID].ToString();
            NumberDisplaied?.Invoke(lineInfo, number);
        }

        private void OnCallerID_MissedCall(LineInfo lineInfo, int ringCount)
        {
            lineInfo.DeviceID = _keyMapper[lineInfo.DeviceID].ToString();
            MissedCall?.Invoke(lineInfo, ringCount);
        }

        private void OnCallerID_HangUped(LineInfo lineInfo, int duration, string dialedNumber)
        {
            lineInfo.DeviceID = _keyMapper[lineInfo.DeviceID].ToString();
            HangUped?.Invoke(lineInfo, duration, dialedNumber);
        }

        private void OnCallerID_DigitDialed(LineInfo lineInfo, int digit)
        {
            lineInfo.DeviceID = _keyMapper[lineInfo.DeviceID].ToString();
            DigitDialed?.Invoke(lineInfo, digit);
        }

        /// <summary>
        /// The only handler that does no index lookup, so it works even for a device ID that is not
        /// mapped.
        /// </summary>
        private void OnCallerID_DeviceStateChanged(DeviceState deviceState,string deviceIndex, int lineCount)
        {
            DeviceStateChanged?.Invoke(deviceState,deviceIndex, lineCount);
        }

        private void OnCallerID_Answered(LineInfo lineInfo)
        {
            lineInfo.DeviceID = _keyMapper[lineInfo.DeviceID].ToString();
            Answered?.Invoke(lineInfo);
        }


        #endregion
    }
}
