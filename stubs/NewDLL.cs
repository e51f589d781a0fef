// Stand-in for the Mahak network scale SDK (NewDLL), not the vendor's code: only what MahakIxvozaScale calls.
// NewMahakScale.PlaceScale puts a scale on the "network"; a search started by the constructor finds
// every placed scale shortly after the constructor returns; _GetWeight answers with the grams on its pan.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace NewDLL
{
    public delegate void FindScaleEventHandler(object result, int id);

    public class NewMahakScale : IDisposable
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, int> PlacedScales = new Dictionary<string, int>();

        private volatile bool _disposed;

        public MahakScale[] mahakScales = new MahakScale[256];

        public event FindScaleEventHandler FindScaleEvent;

        public NewMahakScale(bool network, string localIp, int timeout, string text, int number,
            bool option1, bool option2, bool option3, bool option4)
        {
            new Thread(Search) { IsBackground = true }.Start();
        }

        // Places a scale at ip with grams on its pan; placing the same ip again updates the grams.
        public static void PlaceScale(string ip, int grams)
        {
            lock (Sync)
            {
                PlacedScales[ip] = grams;
            }
        }

        internal static int GramsAt(string ip)
        {
            lock (Sync)
            {
                int grams;
                return PlacedScales.TryGetValue(ip, out grams) ? grams : 0;
            }
        }

        private void Search()
        {
            Thread.Sleep(300);

            List<string> ips;
            lock (Sync)
            {
                ips = new List<string>(PlacedScales.Keys);
            }

            foreach (var ip in ips)
            {
                if (_disposed)
                {
                    return;
                }

                int id = IPAddress.Parse(ip).GetAddressBytes()[3];
                mahakScales[id] = new MahakScale(ip);
                FindScaleEvent?.Invoke(mahakScales[id], id);
            }
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }

    public class MahakScale : IDisposable
    {
        public string addressIP;
        public volatile bool isPortOpen;
        public volatile bool isActiveIPport;
        public volatile bool isActive;
        public volatile bool WaitingAck;
        public volatile bool ActivationBusy;
        public volatile bool SAnswered;
        public volatile bool STimedOut;
        public volatile List<object> Answer = new List<object>();

        public MahakScale(string ip)
        {
            addressIP = ip;
            isActiveIPport = true;
            isActive = true;
        }

        public void _GetWeight()
        {
            Answer = new List<object> { NewMahakScale.GramsAt(addressIP) };
            STimedOut = false;
            WaitingAck = false;
            ActivationBusy = false;
            SAnswered = true;
        }

        public void CloseConnection()
        {
            isActiveIPport = false;
            isPortOpen = false;
        }

        public void Dispose()
        {
            isActive = false;
        }
    }
}
