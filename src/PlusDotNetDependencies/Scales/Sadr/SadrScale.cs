/*
 * Wraps a serial scale device, started at 9600 baud, and turns its callbacks into WeightChanged
 * and StatusChanged events for COM clients. Start tears down any previous device, subscribes every
 * handler and then connects. The device lives in a static field, so all instances share it and the
 * last Start wins. SetZero, Tare and PlusTare forward key presses to that device.
 */
using System.Runtime.InteropServices;
using SadrPosScale;

namespace PlusDotNetDependencies.Scales.Sadr
{
    [ComSourceInterfaces(typeof(ISadrScalesEvent))]
    [ComVisible(true)]
    [Guid("E7656779-E461-4764-B829-C8E0FAF00CE2")]
    [ClassInterface(ClassInterfaceType.None)]
    public class SadrScale : ISadrScale, IScale
    {
        private static PosScaleDevice _scaleManager;
        private double _currentWeight = -1;

        public event StatusChangedHandler StatusChanged;
        public event WeightChangedHandler WeightChanged;

        public void PlusTare()
        {
            Tare();
        }

        public void Start(string comPortName)
        {
            int baudRate = 9600;

            // Disconnect errors from the previous device are swallowed, so a stale or already
            // broken connection never blocks starting a new one.
            try
            {
                _scaleManager?.DisconnectFromScale();
            }
            catch { }

            _scaleManager = new PosScaleDevice(comPortName, baudRate);
            _scaleManager.DeviceConnected += scaleManager_DeviceConnected;
            _scaleManager.DeviceDisconnected += scaleManager_DeviceDisconnected;
            _scaleManager.ResultEvent += scaleManager_ResultEvent;
            _scaleManager.SendCommandConfirm += scaleManager_SendCommandConfirm;
            _scaleManager.SendResolationConfirm += scaleManager_SendResolationConfirm;
            _scaleManager.WeightEvent += scaleManager_WeightEvent;
            _scaleManager.ConnectToScale();
        }

        public void SetZero()
        {
            // Zeroing is done by sending the device's Net key rather than a separate zero command.
            _scaleManager.SendKey(KeyType.Net);
        }

        public void Tare()
        {
            _scaleManager.SendKey(KeyType.Tare);
        }


        private void scaleManager_WeightEvent(object sender, WeightEventArgs e)
        {
            double weight = -1;
            // The weight string is parsed with the current culture, and unparsable values are
            // dropped; an unchanged value is also dropped, so listeners see one event per distinct
            // weight.
            if (!double.TryParse(e.Weight, out weight)) return;
            if (_currentWeight == weight) return;
            _currentWeight = weight;

            WeightChanged?.Invoke(_currentWeight, true);
        }

        private void scaleManager_SendResolationConfirm(object sender, System.EventArgs e)
        {
            StatusChanged?.Invoke("SendResolationConfirmed");
        }

        private void scaleManager_SendCommandConfirm(object sender, System.EventArgs e)
        {
            StatusChanged?.Invoke("SendCommandConfirmed");
        }

        private void scaleManager_ResultEvent(object sender, ResultEventArgs e)
        {
            StatusChanged?.Invoke("ResultEvent:" + e.Result);
        }

        private void scaleManager_DeviceDisconnected(object sender, System.EventArgs e)
        {
            StatusChanged?.Invoke("DeviceDisconnected");
        }

        private void scaleManager_DeviceConnected(object sender, System.EventArgs e)
        {
            StatusChanged?.Invoke("DeviceConnected");
        }

        public void Dispose()
        {
            _scaleManager.Dispose();
        }

        public void FireEvent(string param)
        {
            // Raises fixed sample values without touching the device, which lets a client check
            // its event wiring.
            WeightChanged?.Invoke(12500, true);
            StatusChanged?.Invoke("EventFired");
        }
    }
}
