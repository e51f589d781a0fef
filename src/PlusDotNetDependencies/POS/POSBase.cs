/*
 * Defines the shared entry point for payment terminals. Connect builds a DeviceInfo from the
 * connection settings and hands off to a serial or a network implementation. That implementation
 * later reports the outcome by calling OnPOSResponsed, which raises POSResponsed.
 */
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.POS
{
    public abstract class POSBase : IPOS
    {
        public event POSResponseHandler POSResponsed;

        public ActionResult Connect(ConnectionInfo connectionInfo, PaymentData paymentData)
        {
            var deviceInfo = new DeviceInfo
            {
                Serial = connectionInfo.Serial,
                AcceptorCode = connectionInfo.AcceptorCode,
                TerminalNumber = connectionInfo.TerminalNumber
            };
            // Only ConnectionType.Serial takes the COM path; every other type falls through to the
            // network path.
            if (connectionInfo.Type == ConnectionType.Serial)
            {
                return ConnectToSerial(connectionInfo.COM, paymentData, deviceInfo);
            }

            return ConnectToLAN(connectionInfo.IPAddress, connectionInfo.Port, paymentData, deviceInfo);
        }

        protected abstract ActionResult ConnectToLAN(string ipAddress, string port, PaymentData paymentData, DeviceInfo deviceInfo);
        protected abstract ActionResult ConnectToSerial(string com, PaymentData paymentData, DeviceInfo deviceInfo);
        public abstract void ClosePort();

        protected void OnPOSResponsed(POSResponse response)
        { 
            POSResponsed?.Invoke(response);
        }
    }
}
