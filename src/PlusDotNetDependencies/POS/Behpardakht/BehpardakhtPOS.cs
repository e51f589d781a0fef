/*
 * Sends a card purchase request to a payment terminal over TCP as a small JSON object and turns
 * the terminal's JSON reply into a POSResponse. ConnectToLAN checks the amount, starts Sendvalue
 * on a background task and returns success at once. The real outcome arrives later through
 * OnPOSResponsed: either the parsed reply from ParseJson or, if the task throws, a failure built
 * from the exception. The TcpClient is kept in a field so ClosePort can close it while a request
 * is still waiting. Serial connections are refused.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.POS.Behpardakht
{
    internal class BehpardakhtPOS : POSBase
    {
        private TcpClient _client;
        protected override ActionResult ConnectToLAN(string ipAddress, string port, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            // Amounts are rejected when their text is shorter than four characters or is not a
            // 64-bit integer, so "999" fails and "1000" passes.
            bool result = long.TryParse(paymentData.Amount.ToString(), out var intOut);
            if (paymentData.Amount.ToString().Length < 4 || result == false)
            {

                return ActionResult.UnSuccessResult(" مبلغ خرید کالا نامعتبر است");

            }
            try
            {
                // The exchange runs on a thread-pool task so the socket does not block the caller.
                // The continuation runs only on fault and reports the exception that the task
                // wraps as InnerException as an unsuccessful response.
                Task.Factory.StartNew(Sendvalue, new TCPPayReq()
                {
                    IpAddress = ipAddress,
                    PaymentData = paymentData,
                    Port = port
                }).ContinueWith(task => OnPOSResponsed(POSResponse.UnSuccessd(string.Empty, task.Exception.InnerException.Message)), TaskContinuationOptions.OnlyOnFaulted);

                
                // Success here only means the request was queued; the transaction result comes
                // later through the POSResponsed event.
                return ActionResult.SuccessResult();
            }
            catch (Exception ex)
            {
                return ActionResult.UnSuccessResult(ex.Message);
            }
        }

        private void Sendvalue(object payReqObj)
        {
            var payReq = (TCPPayReq)payReqObj;
            ServicePointManager.Expect100Continue = false;
            var recieveData = new byte[10025];
            _client = new TcpClient(payReq.IpAddress, ushort.Parse(payReq.Port));
            var stream = _client.GetStream();
            // The JSON is built by concatenation. An amount of 25000 gives {"ServiceCode"
            // :"1","Amount":"25000"}, and an empty amount leaves only the ServiceCode pair.
            string request = "{\"ServiceCode\" :\"1";

            if (payReq.PaymentData.Amount.ToString().Length > 0)
                request += "\",\"Amount\":\"" + payReq.PaymentData.Amount;

            request += "\"}";
            var sentData = Encoding.ASCII.GetBytes(request);

            try
            {
                stream.Write(sentData, 0, sentData.Length);
                // Only one Read is issued, so the whole reply must arrive in one chunk of at most
                // 10025 bytes. The finally block closes the connection before parsing, whether the
                // write and read succeed or not.
                stream.Read(recieveData, 0, recieveData.Length);
            }
            finally
            {
                _client.Close();
            }
            // Every reply value is read as a string into a string-keyed dictionary, which
            // ParseJson then walks.
            var values = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(recieveData));

            OnPOSResponsed(ParseJson(values));
        }

        /// <summary>
        /// Copies the known reply keys onto a new response; AccountNo and any unknown keys are
        /// ignored.
        /// </summary>
        private POSResponse ParseJson(Dictionary<string, string> values)
        {
            var response = new POSResponse();
            string time = string.Empty;
            string date = string.Empty;
            string reasonCode = string.Empty;


            foreach (var item in values)
            {
                if (item.Key == "AccountNo")
                {
                }
                else if (item.Key == "PAN" && item.Value.Length > 0)
                {
                    response.CardNumber = item.Value;
                }
                else if (item.Key == "SerialTransaction")
                {
                    // SerialTransaction and TraceNumber both write ReferenceNumber, so whichever
                    // key is enumerated later wins.
                    response.ReferenceNumber = item.Value;
                }
                else if (item.Key == "TraceNumber")
                {
                    response.ReferenceNumber = item.Value;
                }
                else if (item.Key == "TerminalNo")
                {
                    response.TerminalId = item.Value;
                }
                else if (item.Key == "TransactionDate")
                {
                    date = item.Value;
                }
                else if (item.Key == "TransactionTime")
                {
                    time = item.Value;
                }
                else if (item.Key == "ReasonCode")
                {
                    reasonCode = item.Value;
                }
                else if (item.Key == "ReturnCode")
                {
                    response.ResponseCode = item.Value;
                    // Only a ReturnCode of exactly "100" counts as success.
                    if (item.Value == "100")
                        response.IsSuccessful = true;
                    else
                        response.IsSuccessful = false;
                }
            }
            // The message comes from ReasonCode when one is present, otherwise from ReturnCode.
            // With ReturnCode "100" and no ReasonCode, GetMessage finds no case and Message is
            // empty.
            response.Message = GetMessage(reasonCode == string.Empty ? response.ResponseCode : reasonCode);
            // Date and time are joined with a space; if neither key appears, the result is a
            // single space.
            response.DateTime = date + " " + time;

            return response;
        }

        /// <summary>
        /// Returns a Persian text for a few known codes and an empty string for any other code.
        /// </summary>
        private string GetMessage(string reasonCode)
        {
            switch (reasonCode)
            {
                case "0":
                    return "تراکنش با موفقیت انجام شد";
                case "55":
                    return "رمز نادرست است";
                case "51":
                    return "موجودی حساب کافي نیست";
                case "17":
                    return "انجام تراکنش توسط کاربر لغو شد";
                case "68":
                    return "پاسخي از صادر کننده کارت دريافت نشد";

                case "114":
                    return "لغو تراکنش توسط کاربر";

                default:
                    return string.Empty;
            }
        }

        protected override ActionResult ConnectToSerial(string com, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            // Every serial call fails with a fixed message, because this terminal is driven only
            // over TCP.
            return ActionResult.UnSuccessResult("امکان ارسال مستقیم تراکش بر روی پورت سریال این دستگاه وجود ندارد.");
        }

        public override void ClosePort()
        {
            // Null-conditional because ClosePort may run before any request has created the
            // client.
            _client?.Close();

        }


    }

    /// <summary>
    /// State object passed to Sendvalue through Task.Factory.StartNew, which hands the callback a
    /// single object argument.
    /// </summary>
    internal class TCPPayReq
    {
        public string IpAddress { get; set; }
        public string Port { get; set; }
        public PaymentData PaymentData { get; set; }
    }
}
