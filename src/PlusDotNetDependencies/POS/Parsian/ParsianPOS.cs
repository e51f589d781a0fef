/*
 * Drives a terminal through the PCPOS library. Both connect paths load the payment fields into one
 * shared PCPOS object, set the transport and call send_transaction, returning only whether sending
 * threw. The transaction result arrives later through the library's GetResponse event, and
 * ResponseReady turns it into a POSResponse raised through the base class. GetErrorMessage
 * supplies the text for failed response codes.
 */
using System;
using Intek.PcPosLibrary;
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.POS.Parsian
{
    class ParsianPOS : POSBase
    {
        /// <summary>
        /// Created once per instance and reused for every transaction, so each call overwrites the
        /// previous payment fields and connection settings.
        /// </summary>
        private readonly PCPOS _pcpos;

        public ParsianPOS()
        {
            _pcpos = new PCPOS();
            _pcpos.GetResponse += ResponseReady;
        }

        protected override ActionResult ConnectToLAN(string ipAddress, string port, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            FillPosObj(paymentData);

            _pcpos.ConnectionType = PCPOS.cnType.LAN;
            _pcpos.Ip = ipAddress;
            // int.Parse sits outside the try block, so a non-numeric port throws to the caller
            // instead of becoming an unsuccessful result.
            _pcpos.Port = int.Parse(port);

            try
            {
                _pcpos.send_transaction();
            }
            catch (Exception e)
            {
                return ActionResult.UnSuccessResult(e.Message);
            }

            return ActionResult.SuccessResult();
        }

        protected override ActionResult ConnectToSerial(string com, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            FillPosObj(paymentData);

            _pcpos.ConnectionType = PCPOS.cnType.SERIAL;
            _pcpos.ComPort = com;
           
            try
            {
                _pcpos.send_transaction();
            }
            catch (Exception e)
            {
                return ActionResult.UnSuccessResult(e.Message);
            }

            return ActionResult.SuccessResult();
        }

        public override void ClosePort()
        {
            
        }

        /// <summary>
        /// Returns an empty string for any code not listed; 55 and 75 share one message.
        /// </summary>
        public string GetErrorMessage(int responseCode)
        {
            string message = string.Empty;
            switch (responseCode)
            {
                case 12:
                    message = "تراکنش نامعتبر است";
                    break;
                case 50:
                    message = "عدم برقراري ارتباط با مرکز";
                    break;
                case 51:
                    message = "موجودي کافي نمي باشد";
                    break;
                case 54:
                    message = "تاريخ انقشاي کارت سپري شده است";
                    break;
                case 55:
                case 75:
                    message = "رمز کارت اشتباه است";
                    break;
                case 56:
                    message = "کارت نامعتبر است";
                    break;
                case 58:
                    message = "پايانه غير مجاز است";
                    break;
                case 61:
                    message = "مبلغ تراکنش بيش از حد مجاز است";
                    break;
                case 65:
                    message = "تعداد دفعات رمز غلط بيش از حد مجاز است";
                    break;
                case 99:
                    message = "لغو درخواست";
                    break;
            }

            return message;
        }

        /// <summary>
        /// Customer goes into both holder fields and Merchant into both merchant fields; the
        /// remaining fields are fixed values or empty.
        /// </summary>
        private void FillPosObj(PaymentData paymentData)
        {
            _pcpos.Amount = paymentData.Amount.ToString();
            _pcpos.Currency = "364";
            _pcpos.PrCode = "000000";
            _pcpos.R1Holder = paymentData.Customer;
            _pcpos.R2Merchant = paymentData.Merchant;
            _pcpos.T1Holder = paymentData.Customer;
            
            _pcpos.T2Merchant = paymentData.Merchant;
            _pcpos.ServiceGroup = string.Empty;
            _pcpos.Settel = string.Empty;
            _pcpos.KeyValue = string.Empty;
        }

        private void ResponseReady(string raw_response)
        {
            // Turning NUL characters into spaces before trimming lets a NUL-only payload count as
            // empty, so it is ignored.
            raw_response = raw_response.Replace('\0', ' ').Trim();
            if (string.IsNullOrWhiteSpace(raw_response))
                return;

            if (_pcpos == null)
                return;

            Response response = _pcpos.Response;
            POSResponse res;
            // A response code of "00" is success. The other values are read as key=value strings
            // and only the part after the first '=' is kept, so a value like X=15000 yields 15000.
            if (response.GetTrxnResp() == "00")
            {
                res = POSResponse.Successd(_pcpos.Response.GetAmount().Split('=')[1],response.GetPANID().Split('=')[1], 
                    response.GetTrxnDate().Split('=')[1],string.Empty, response.GetTrxnRRN().Split('=')[1], response.GetTrxnResp(),
                    response.GetTerminalID().Split('=')[1], response.GetTraceNo().Split('=')[1]);

            }
            else
            {
                // int.Parse throws if the code is not numeric; listed codes get a message, others
                // an empty one.
                res = POSResponse.UnSuccessd(response.GetTrxnResp(), GetErrorMessage(int.Parse(response.GetTrxnResp())));
            }

            OnPOSResponsed(res);
        }
    }
}
