// Stand-in for the Sadr POS scale SDK (SadrPosScale), not the vendor's code: only what SadrScale calls.
// Connecting always succeeds (no port is opened); PosScaleDevice.DeliverWeight plays a reading of the scale.
using System;
using System.Collections.Generic;

namespace SadrPosScale
{
    public enum KeyType
    {
        Net,
        Tare
    }

    public class ResultEventArgs : EventArgs
    {
        public string Result { get; set; }
    }

    public class WeightEventArgs : EventArgs
    {
        public string Weight { get; set; }
    }

    public class PosScaleDevice : IDisposable
    {
        private static readonly object Sync = new object();
        private static readonly List<PosScaleDevice> Connected = new List<PosScaleDevice>();

        public event EventHandler DeviceConnected;
        public event EventHandler DeviceDisconnected;
        public event EventHandler<ResultEventArgs> ResultEvent;
        public event EventHandler SendCommandConfirm;
        public event EventHandler SendResolationConfirm;
        public event EventHandler<WeightEventArgs> WeightEvent;

        public string Port { get; }
        public int BaudRate { get; }

        public PosScaleDevice(string port, int baudRate)
        {
            Port = port;
            BaudRate = baudRate;
        }

        // Delivers one weight reading to every connected device (WeightEvent), on the calling thread.
        public static void DeliverWeight(string weight)
        {
            PosScaleDevice[] devices;
            lock (Sync)
            {
                devices = Connected.ToArray();
            }

            foreach (var device in devices)
            {
                device.WeightEvent?.Invoke(device, new WeightEventArgs { Weight = weight });
            }
        }

        public void ConnectToScale()
        {
            lock (Sync)
            {
                if (!Connected.Contains(this))
                {
                    Connected.Add(this);
                }
            }

            DeviceConnected?.Invoke(this, EventArgs.Empty);
        }

        public void SendKey(KeyType key)
        {
            SendCommandConfirm?.Invoke(this, EventArgs.Empty);
        }

        public void DisconnectFromScale()
        {
            bool wasConnected;
            lock (Sync)
            {
                wasConnected = Connected.Remove(this);
            }

            if (wasConnected)
            {
                DeviceDisconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            lock (Sync)
            {
                Connected.Remove(this);
            }
        }
    }
}
