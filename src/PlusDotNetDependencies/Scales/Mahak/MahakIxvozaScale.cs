/*
 * Polls a Mahak scale through the NewDLL library and reports weight changes. Start builds the
 * library object on this machine's IPv4 address and starts a timer. The library's FindScaleEvent
 * records the scale's IP, and until it fires each poll does nothing. Each poll sends a weight
 * request and waits for the answer on a background thread, raising WeightChanged only when the
 * scaled value differs from the last. The library object, scale IP and timer are static, so all
 * instances share them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Timer = System.Threading.Timer;

namespace PlusDotNetDependencies.Scales.Mahak
{
    internal class MahakIxvozaScale : IScale  
    {
        private static NewDLL.NewMahakScale _mahakScale;
        private static string _scaleIp = string.Empty;
        private static Timer _getWeightTimer;
        private double _currentWeight = -1;
        private readonly object _weightLock = new object();

        public event StatusChangedHandler StatusChanged;
        public event WeightChangedHandler WeightChanged;

        public void Start(string comPortName)
        {
            try
            {
                try
                {
                    if (_mahakScale != null)
                    {
                        Dispose();
                    }
                }
                catch { }

                _mahakScale = new NewDLL.NewMahakScale(true, GetCurrentSystemIP().ToString(), 5000, "", 0, true, true, true, true);
                _mahakScale.FindScaleEvent += FindScale_ReceiveHandler;
                // Resetting to -1 means the first reading after a start is reported even if it
                // equals the last weight seen.
                _currentWeight = -1;
                StatusChanged?.Invoke("IHaveNotZeroCommand");

                // The first poll runs 5 seconds after Start and then every 400 ms on a thread-pool
                // thread; a poll that finds no scale IP returns at once.
                _getWeightTimer = new Timer(state => GetWeight(),
                    null, TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(400));
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke("Error Init: \n " + ex.Message);
            }
        }

        private void FindScale_ReceiveHandler(object result, int Id)
        {
            _scaleIp = _mahakScale.mahakScales[Id].addressIP.ToString();
        }

        private void _WeightTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                GetWeight();
            }
            catch (Exception)
            {
            }
        }

        public void FireEvent(string param)
        {
            if (param == "GetWeight")
            {
                GetWeight();
            }
        }

        /// <summary>
        /// PlusTare, SetZero and Tare send nothing to the scale; they only raise fixed status
        /// strings.
        /// </summary>
        public void PlusTare()
        {
            StatusChanged?.Invoke("IHaveNotZeroCommand");
        }

        public void SetZero()
        {
            StatusChanged?.Invoke("IHaveNotZeroCommand");
        }

        public void Tare()
        {
            StatusChanged?.Invoke("OutOfZeroCommand");
        }

        private void GetWeight()
        {
            try
            {
                if (_scaleIp == string.Empty)
                {
                    return;
                }

                // The scale slot is the last octet of its IPv4 address, so an address ending in
                // .25 reads mahakScales[25].
                byte scaleID = IPAddress.Parse(_scaleIp).GetAddressBytes()[3];

                // Requires an open serial port when the slot has no address, or an active IP port
                // when it has one; the slot must also be active.
                if ((_mahakScale.mahakScales[scaleID].addressIP.Length == 0 && _mahakScale.mahakScales[scaleID].isPortOpen) ||
                        (_mahakScale.mahakScales[scaleID].addressIP.Length > 0 && _mahakScale.mahakScales[scaleID].isActiveIPport))
                {
                    if (!_mahakScale.mahakScales[scaleID].isActive)
                    {
                        throw new Exception("لطفا ابتدا با ترازو ارتباط برقرار نمائید.");
                    }

                    _mahakScale.mahakScales[scaleID]._GetWeight();
                    // The answer is awaited on a background thread so the timer callback returns
                    // right away; errors there are reported through StatusChanged instead of
                    // thrown.
                    new Thread(() =>
                    {
                        try
                        {
                            GetWeightFromResponse(GetResponse(scaleID));
                        }
                        catch (Exception threadExp)
                        {
                            StatusChanged?.Invoke("Error GetWeight: \n " + threadExp.Message);
                        }
                    })
                    { IsBackground = true }.Start();
                }
                else
                {
                    throw new Exception("لطفا ابتدا با ترازو ارتباط برقرار نمائید.");
                }
            }
            catch (Exception exp)
            {
                StatusChanged?.Invoke("Error GetWeight: \n " + exp.Message);
            }
        }

        private void GetWeightFromResponse(string response)
        {
            if (double.TryParse(response, out var weight))
            {
                RaiseWeightChange(weight);
            }
            else
            {
                throw new Exception("خطا در خواندن وزن از ترازو");
            }
        }

        private void RaiseWeightChange(double weight)
        {
            // Raw readings are divided by 1000, so 1250 becomes 1.25; zero is left as is.
            if (weight != 0)
            {
                weight = weight / 1000;
            }
            // Readings arrive from several poll threads, so the lock keeps the compare-and-store
            // together. WeightChanged is raised only on a change and is always marked stable.
            lock (_weightLock)
            {
                if (_currentWeight != weight)
                {
                    _currentWeight = weight;
                    WeightChanged?.Invoke(weight, true);
                }
            }
        }

        public string GetResponse(int scaleID)
        {
            // Polls the slot's flags in a tight loop until no ack is pending, activation is idle
            // and an answer has arrived.
            while (_mahakScale.mahakScales[scaleID].WaitingAck ||
                _mahakScale.mahakScales[scaleID].ActivationBusy ||
                !_mahakScale.mahakScales[scaleID].SAnswered)
            {
            }

            if (_mahakScale.mahakScales[scaleID].STimedOut)
            {
                throw new Exception("خطا در دریافت وزن");
            }

            // The answer is read as a list, and its first item's text is the raw weight that
            // GetWeightFromResponse parses.
            return ((List<object>)_mahakScale.mahakScales[scaleID].Answer)[0].ToString();
        }

        private IPAddress GetCurrentSystemIP()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            // Uses the last IPv4 address of this host; with none, Last throws and Start reports an
            // init error.
            return host.AddressList.Where(x => x.AddressFamily == AddressFamily.InterNetwork).Last();
        }

        public void Dispose()
        {
            try
            {
                _getWeightTimer?.Dispose();

                if (_mahakScale != null)
                {
                    for (int i = 0; i < _mahakScale.mahakScales.Length; i++)
                    {
                        if (_mahakScale.mahakScales[i] != null)
                        {
                            _mahakScale.mahakScales[i].Dispose();
                            _mahakScale.mahakScales[i].CloseConnection();
                        }
                    }
                }

                _mahakScale.Dispose();
            }
            catch (Exception) { }
        }
    }
}
