/*
 * Runs card sales on an IranKish terminal through the Kiccc PcPos serial or TCP driver and turns
 * the driver's XML reply into a POSResponse. A sale starts in ConnectToSerial or ConnectToLAN,
 * which initialise one driver and call BeginSale. Both drivers report to one handler, which
 * deserialises the XML into Response and raises OnPOSResponsed. ClosePort resets and terminates
 * both drivers.
 */
using Kiccc.Ing.PcPos;
using Kiccc.Ing.PcPos.Serial;
using Kiccc.Ing.PcPos.Tcp;
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using PlusDotNetDependencies.Tools;



namespace PlusDotNetDependencies.POS.IranKish
{
    class IranKishPOS : POSBase
    {
        private SerialIngenico _driver = null;
        private TcpIngenico _tcpDriver = null;

        public IranKishPOS()
        {
            _driver = new SerialIngenico();
            _tcpDriver = new TcpIngenico();
            _driver.ResponseReceived += _driver_ResponseReceived;
            _tcpDriver.ResponseReceived += _driver_ResponseReceived;
        }

        private void _driver_ResponseReceived(object sender, ResponseReceivedEventArgs e)
        {

            var serializer = new XmlSerializer(typeof(Response));
            // Adds the xsd and xsi namespace declarations to the root element before
            // deserialising. Only a bare "<Response>" tag is rewritten; a root that already has
            // attributes passes through as-is.
            var res = e.Response.Replace("<Response>", "<Response xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            MemoryStream input = new MemoryStream(Encoding.UTF8.GetBytes(res));
            var posResponse = (Response)serializer.Deserialize(input);

            POSResponse response;
            // "00" means success. The amount goes through long.Parse to drop leading zeros, for
            // example "000015000" becomes "15000". Date and time are joined with a space.
            if (posResponse.RespCode == "00")
                response = POSResponse.Successd(long.Parse(posResponse.Amount).ToString(), posResponse.Pan, posResponse.TransactionDate + " " + posResponse.TransactionTime, "", posResponse.RRN, posResponse.RespCode, posResponse.TerminalId, posResponse.TraceNo);
            else
                response = POSResponse.UnSuccessd(posResponse.RespCode, GetMessage(posResponse.RespCode));
            OnPOSResponsed(response);
        }

        /// <summary>
        /// Maps the driver's negative error codes to fixed names and returns empty for anything
        /// unlisted. The handler only calls this for codes other than "00".
        /// </summary>
        private string GetMessage(string respCode)
        {
            switch (respCode)
            {
                case "-1":
                    return "CanceledByUserBeforeTrans";
                case "-100":
                    return "InvalidData";
                case "-200":
                    return "InvalidTransaction";
                case "-201":
                    return "InvalidSerial";
                case "-202":
                    return "InvalidTerminal";
                case "-203":
                    return "InvalidAcceptor";
                case "-999":
                    return "UnknownError";
                case "-998":
                    return "Timeout";
                case "00":
                    return "تراكنش موفق";
                default:
                    return string.Empty;
            }
        }
        /// <summary>
        /// Resets and terminates both drivers, whichever one ran the sale.
        /// </summary>
        public override void ClosePort()
        {
            _driver.ResetService();
            _tcpDriver.ResetService();
            _driver.TerminateService();
            _tcpDriver.TerminateService();
        }

        protected override ActionResult ConnectToLAN(string ipAddress, string port, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            try
            {
                // Port text goes through int.Parse, and the final argument is passed as 200. A
                // parse or driver failure is caught and returned as an unsuccessful result.
                _tcpDriver.InitiateService(deviceInfo.Serial, deviceInfo.AcceptorCode, deviceInfo.TerminalNumber, ipAddress, int.Parse(port), 200);
                _tcpDriver.BeginSale(paymentData.Amount.ToString());
                return ActionResult.SuccessResult();
            }
            catch (Exception ex)
            {
                return ActionResult.UnSuccessResult(ex.Message);
            }
        }

        protected override ActionResult ConnectToSerial(string com, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            try
            {
                // The serial link is fixed at 115200 baud, 8 data bits, one stop bit and no
                // parity; only the port name varies.
                _driver.InitiateService(deviceInfo.Serial, deviceInfo.AcceptorCode, deviceInfo.TerminalNumber, com, 115200, 8, SerialPortStopBit.One, SerialPortParity.None, 200);
                _driver.BeginSale(paymentData.Amount.ToString());
                return ActionResult.SuccessResult();
            }
            catch (Exception ex)
            {
                return ActionResult.UnSuccessResult(ex.Message);
            }
        }
    }
    /// <summary>
    /// XmlSerializer fills these properties from child elements of the same names under the
    /// Response root.
    /// </summary>
    public class Response
    {
        public string RRN { get; set; }
        public string RespCode { get; set; }
        public string SerialNo { get; set; }
        public string TransactionDate { get; set; }
        public string TransactionTime { get; set; }
        public string Amount { get; set; }
        public string TerminalId { get; set; }
        public string TraceNo { get; set; }
        public string Pan { get; set; }
    }
}
