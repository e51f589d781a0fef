/*
 * Talks to a card terminal over TCP or a serial port using a text protocol framed by "@@PNA@@".
 * Each field in the protocol is written as a two-digit length followed by the value. MakeMessage
 * builds the purchase request, and Parse reads replies into a Response struct; FireEvent turns a
 * parsed reply into a POSResponse and raises it through OnPOSResponsed. Over TCP the reply is read
 * by Listening on a background task, while over serial it is collected by port_DataReceived as
 * data arrives. Each connect call replaces the socket or port field that the reading code uses.
 */
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PlusDotNetDependencies.PersianDate;
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.POS.EghtesadNovin
{
    internal class EghtesadNovinPOS : POSBase
    {
        /// <summary>
        /// Always empty, so the handshake frames carry a "00" length and no timeout value.
        /// </summary>
        private readonly string _timeout = string.Empty;

        private SerialPort _port;
        /// <summary>
        /// Collects serial text across DataReceived events until it parses as a complete reply.
        /// </summary>
        private string _received = string.Empty;
        private Socket _socket;
        private ECRType _ecrType;

        private enum ECRType
        {
            ECR_1 = 1,
            ECR_2 = 2,
        }

        private enum PrintType
        {
            CustomerMerchant = 1,
            CustomerOnly = 2,
            MerchentOnly = 3
        }

        private enum TransactionType
        {
            Sale = 0,
            Bill = 1,
            Voucher = 2,
            Balance = 3
        }


        /// <summary>
        /// Both public entry points use the ECR_1 flow, which sends the purchase request directly
        /// with no handshake.
        /// </summary>
        protected override ActionResult ConnectToLAN(string ipAddress, string port, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            return ConnectToLAN(ECRType.ECR_1, ipAddress, port, paymentData);
        }

        protected override ActionResult ConnectToSerial(string com, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            return ConnectToSerial(ECRType.ECR_1, com, paymentData);
        }

        public override void ClosePort()
        {
            _socket?.Close();
            _port?.Close();
        }

        /// <summary>
        /// Each parameter is a two-digit length followed by its text: amount "25000" becomes
        /// "0525000" and an empty field becomes "00". Amount and Customer must stay under 100
        /// characters, because a three-digit length would shift every later field. A null Customer
        /// throws.
        /// </summary>
        private string MakeMessage(PaymentData paymentData)
        {
            var startText = "@@PNA@@01";
            var type = 1.ToString("0");
            var param1 = string.Empty.Length.ToString("00") + string.Empty;
            var param2 = paymentData.Amount.ToString().Length.ToString("00") + paymentData.Amount;
            var param3 = string.Empty.Length.ToString("00") + string.Empty;
            var param4 = paymentData.Customer.Length.ToString("00") + paymentData.Customer;
            var printType = "02";
            var param5 = 0.ToString("00");
            var param6 = string.Empty.Length.ToString("00") + string.Empty;
            var param7 = string.Empty.Length.ToString("00") + string.Empty;
            var param8 = string.Empty.Length.ToString("00") + string.Empty;
            var mac = "01" + 1.ToString("0");
            return startText + type + param1 + param2 + param3 + param4 + printType + param5 + param6 + param7 + param8 + mac;
        }

        private ActionResult ConnectToSerial(ECRType ecrType, string com, PaymentData paymentData)
        {
            try
            {
                _port?.Close();
                // Opens the port at 115200 baud with 8 data bits, no parity and one stop bit.
                _port = new SerialPort(com, 115200, Parity.None, 8, StopBits.One);
                // The handler is attached before Open so an early reply is not missed.
                _port.DataReceived += port_DataReceived;
                if (!_port.IsOpen)
                {
                    _port.Open();
                }
                if (ecrType == ECRType.ECR_1)
                {
                    var req = Encoding.ASCII.GetBytes(MakeMessage(paymentData));
                    _port.Write(req, 0, req.Length);
                }
                else
                {
                    // Fixed handshake frame with the empty timeout field appended.
                    string msgBody = "@@PNA@@0120000000002010000" + _timeout.Length.ToString("00") + _timeout + "01" + 1.ToString();

                    var req = Encoding.ASCII.GetBytes(msgBody);
                    _port.Write(req, 0, req.Length);
                }
            }
            catch (Exception ex)
            {
                // Closing on failure releases the COM port so a later call can open it again.
                _port?.Close();
                return ActionResult.UnSuccessResult(ex.Message);
            }

            // The transaction result arrives later through port_DataReceived.
            return ActionResult.SuccessResult();

        }

        private ActionResult ConnectToLAN(ECRType ecrType, string ipAddress, string port, PaymentData paymentData)
        {

            // On the first call _socket is null; the resulting exception is swallowed by the empty
            // catch in CloseSockettIfNot.
            CloseSockettIfNot();

            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // A malformed address or port throws here, outside the try, so the exception reaches
            // the caller instead of becoming a failure result.
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(ipAddress), int.Parse(port));

            try
            {

                if (_socket.Connected)
                {
                    _socket.Disconnect(false);
                }
                _socket.Connect(endPoint);
            }
            catch (Exception ex)
            {
                _socket.Close();
                return ActionResult.UnSuccessResult(ex.Message + Environment.NewLine);
            }
            if (ecrType == ECRType.ECR_1)
            {
                var req = Encoding.ASCII.GetBytes(MakeMessage(paymentData));
                _socket.Send(req);
                // Listening blocks on Receive, so it runs on a task. A fault is reported as an
                // unsuccessful response built from the task's inner exception.
                Task.Factory.StartNew(Listening).ContinueWith(task => OnPOSResponsed(POSResponse.UnSuccessd(string.Empty, task.Exception.InnerException.Message)), TaskContinuationOptions.OnlyOnFaulted);
            }

            else if (ecrType == ECRType.ECR_2)
            {
                // Blocking mode makes the Receive below wait for the handshake reply.
                _socket.Blocking = true;

                string msgBody = "@@PNA@@0120000000002000000" + _timeout.Length.ToString("00") + _timeout + "01" + 1.ToString();

                var req = Encoding.ASCII.GetBytes(msgBody);
                _socket.Send(req);
                var buffer = new byte[1024];
                var byteReceived = _socket.Receive(buffer);
                // Code page 1256 is single-byte, so the character count equals byteReceived and
                // the Substring drops the unused tail of the buffer.
                var response = Encoding.GetEncoding(1256).GetString(buffer).Substring(0, byteReceived);
                var info = Parse(response);
                // An unreadable reply or response code 99 ends the exchange. The socket is closed
                // and the reply is passed to FireEvent, which reports it as a failure, yet this
                // method still returns success.
                if (info.valid == false || info.responseCode == 99)
                {
                    if (_socket.Connected)
                    {
                        _socket.Disconnect(false);
                        _socket.Close();
                    }
                    FireEvent(response);
                    return ActionResult.SuccessResult();
                }
                // After a good handshake the purchase request goes out on the same socket, and
                // Listening reads the answer.
                req = Encoding.ASCII.GetBytes(MakeMessage(paymentData));
                _socket.Send(req);
                Task.Factory.StartNew(Listening).ContinueWith(task => OnPOSResponsed(POSResponse.UnSuccessd(string.Empty, task.Exception.InnerException.Message)), TaskContinuationOptions.OnlyOnFaulted);
            }

            return ActionResult.SuccessResult();
        }

        /// <summary>
        /// Reads one reply of at most 1024 bytes, closes the socket and then raises the result.
        /// </summary>
        private void Listening()
        {
            var buffer = new byte[1024];
            var byteReceived = _socket.Receive(buffer);
            var response = Encoding.GetEncoding(1256).GetString(buffer).Substring(0, byteReceived);
            if (_socket.Connected)
            {
                _socket.Disconnect(false);
                _socket.Close();
            }

            FireEvent(response);
        }

        private void CloseSockettIfNot()
        {
            try
            {
                if (_socket.Connected)
                {
                    _socket.Disconnect(true);
                    _socket.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Serial data may arrive in pieces, so each chunk is appended to _received and the whole
        /// text is parsed again. Once it parses, the result is raised and the port is closed.
        /// </summary>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var recv = _received += _port.ReadExisting();
            if (Parse(recv).valid)
            {
                FireEvent(recv);
                _port.Close();

            }
            if (_ecrType == ECRType.ECR_2)
            {
                var res = Parse(recv);
                if (res.valid == false) return;
                if (res.responseCode == 99) return;
                var req = Encoding.ASCII.GetBytes(recv);
                _port.Write(req, 0, req.Length);
            }

        }

        /// <summary>
        /// Success requires response code 0 and response type Switch. A failed parse leaves
        /// responseType at its default of 0, so it is reported as a failure with code "0".
        /// </summary>
        private void FireEvent(string responsString)
        {
            var converter = new PersianDateConverter();
            var res = Parse(responsString);
            POSResponse response;
            if (res.responseCode == 0 && res.responseType == Responsetype.Switch)
            {
                // Time is read by position: characters 0-3 are the year, 4-5 the month, 6-7 the
                // day, 8-9 the hour and 10-11 the minute. The date part goes to
                // PersianDateConverter as yyyy/MM/dd; a Time shorter than 12 characters throws.
                var date = converter.GetPersianDateStringCombined(res.Time.Substring(0, 4) + "/" + res.Time.Substring(4, 2) + "/" + res.Time.Substring(6, 2), "yyyy/MM/dd");
                var time = res.Time.Substring(8, 2) + ":" + res.Time.Substring(10, 2);
                response = POSResponse.Successd(string.Empty, res.pan, date + " " + time, string.Empty, res.RRN,
                    res.responseCode.ToString(), res.TerminalId, res.STAN);

            }
            else
            {
                response = POSResponse.UnSuccessd(res.responseCode.ToString(), string.Empty);
            }
            OnPOSResponsed(response);
        }

        /// <summary>
        /// Numeric values carried in the reply's response-type field.
        /// </summary>
        internal enum Responsetype
        {
            Customer = 1,
            Switch = 2,
            POS = 3
        }
        /// <summary>
        /// Holds the reply fields that Parse fills in wire order; valid is false when the text
        /// could not be read to the end.
        /// </summary>
        public struct Response
        {
            public bool valid;
            public string TerminalId;
            public string RRN;
            public string STAN;
            public string BatchNumber;
            public string pan;
            public Responsetype responseType;
            public int responseCode;
            public string Time;
        }
        private Response Parse(string responseString)
        {
            var index = 0;
            var res = new Response();
            try
            {
                if (responseString.Substring(0, 7) != "@@PNA@@") { res.valid = false; return res; }
                index += 7;
                var size = UInt16.Parse(responseString.Substring(index, 2));
                index += 2;
                res.TerminalId = responseString.Substring(index, size);
                index += size;
                size = UInt16.Parse(responseString.Substring(index, 2));
                index += 2;
                res.STAN = responseString.Substring(index, size);
                index += size;
                size = UInt16.Parse(responseString.Substring(index, 2));
                index += 2;
                res.RRN = responseString.Substring(index, size);
                index += size;
                size = UInt16.Parse(responseString.Substring(index, 2));
                index += 2;
                res.BatchNumber = responseString.Substring(index, size);
                index += size;
                size = UInt16.Parse(responseString.Substring(index, 2));
                index += 2;
                // An empty responseType or responseCode field leaves that member at its default of
                // 0.
                if (size > 0)
                {
                    res.responseType = (Responsetype)int.Parse(responseString.Substring(index, size));
                }
                index += size;
                size = UInt16.Parse(responseString.Substring(index, 2));
                index += 2;
                if (size > 0)
                {
                    res.responseCode = int.Parse(responseString.Substring(index, size));
                }
                index += size;
                size = UInt16.Parse(responseString.Substring(index, 2));
                index += 2;
                res.pan = responseString.Substring(index, size);
                index += size;
                size = UInt16.Parse(responseString.Substring(index, 2));
                index += 2;
                res.Time = responseString.Substring(index, size);
                index += size;
                // Text after the Time field is ignored, so trailing bytes do not make the reply
                // invalid.
                res.valid = true;
            }
            catch
            {
                // Null input, a non-numeric length or text shorter than a declared length all land
                // here and produce an invalid reply.
                res.valid = false;
            }
            return res;
        }
    }
}
