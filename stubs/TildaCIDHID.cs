// Stand-in for the TildaKish caller ID box SDK (TildaCIDHID: HID box and all-lines recorder), not the
// vendor's code: only what TildaKishHIDCallerID, TildaRecorderCallerID and TildaKishHelper call.
// Finding / auto-connecting always succeeds; TildaBox.Deliver plays a line change of the box.
using System;
using System.Collections.Generic;

namespace TildaCIDHID.Public
{
    public class CalllogDetail
    {
        public int LineNumber;
        public string sUpdateFileds = "";
        public string Status = "";
        public string Rings = "0";
        public int Duration;
        public string DialNumber = "";
        public string Number = "";
        public string DigitDialNumber = "";
    }

    public static class TildaBox
    {
        private static readonly object Sync = new object();
        private static readonly List<Action<CalllogDetail>> OpenDevices = new List<Action<CalllogDetail>>();

        // Delivers one line change to every open device (HID: HIDDataReceived, recorder: AllRecDataReceive),
        // on the calling thread.
        public static void Deliver(CalllogDetail detail)
        {
            Action<CalllogDetail>[] devices;
            lock (Sync)
            {
                devices = OpenDevices.ToArray();
            }

            foreach (var device in devices)
            {
                device(detail);
            }
        }

        internal static void Open(Action<CalllogDetail> device)
        {
            lock (Sync)
            {
                if (!OpenDevices.Contains(device))
                {
                    OpenDevices.Add(device);
                }
            }
        }

        internal static bool Close(Action<CalllogDetail> device)
        {
            lock (Sync)
            {
                return OpenDevices.Remove(device);
            }
        }
    }
}

namespace TildaCIDHID.HID
{
    using TildaCIDHID.Public;

    public delegate void HIDStateHandler();

    public delegate void HIDDataReceivedHandler(CalllogDetail callogdetail);

    public class HIDCallerID : IDisposable
    {
        private readonly Action<CalllogDetail> _receiver;

        public event HIDStateHandler HIDConnect;
        public event HIDStateHandler HIDDisConnect;
        public event HIDStateHandler HIDStandby;
        public event HIDDataReceivedHandler HIDDataReceived;

        public string ProductID { get; private set; } = "";
        public int LineCount { get; private set; }

        public HIDCallerID()
        {
            _receiver = detail => HIDDataReceived?.Invoke(detail);
        }

        public bool tryFindDevice(IntPtr handle)
        {
            ProductID = "TildaHID";
            LineCount = 4;
            TildaBox.Open(_receiver);
            HIDConnect?.Invoke();
            return true;
        }

        public void OnDeviceChange(int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
        }

        public void Dispose()
        {
            if (TildaBox.Close(_receiver))
            {
                HIDDisConnect?.Invoke();
            }
        }
    }
}

namespace TildaCIDHID.Record
{
    using TildaCIDHID.Public;

    public delegate void AllRecDataReceiveHandler(CalllogDetail callogdetail, object sender);

    public delegate void AllRecStateHandler(object sender);

    public delegate void AllRecStandbyHandler(int tryNumber, object sender);

    public delegate void AllRecDataHandler(string data, object sender);

    public class TildaRecordAllLines : IDisposable
    {
        private readonly Action<CalllogDetail> _receiver;

        public event AllRecDataReceiveHandler AllRecDataReceive;
        public event AllRecStateHandler AllRecConnect;
        public event AllRecStateHandler AllRecDisConnect;
        public event AllRecStandbyHandler AllRecStandby;
        public event AllRecDataHandler AllRecData;

        public string DeviceName { get; private set; } = "";
        public string Port { get; private set; } = "";
        public int LineCount { get; private set; }

        public TildaRecordAllLines()
        {
            _receiver = detail => AllRecDataReceive?.Invoke(detail, this);
        }

        public bool AutoConnect()
        {
            DeviceName = "TildaRecorder";
            Port = "COM1";
            LineCount = 4;
            TildaBox.Open(_receiver);
            AllRecConnect?.Invoke(this);
            return true;
        }

        public void closeport()
        {
            Port = "";
            if (TildaBox.Close(_receiver))
            {
                AllRecDisConnect?.Invoke(this);
            }
        }

        public void Dispose()
        {
            Port = "";
            TildaBox.Close(_receiver);
        }
    }
}
