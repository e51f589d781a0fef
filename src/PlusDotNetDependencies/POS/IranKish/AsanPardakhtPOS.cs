/*
 * Runs a payment on a terminal through the PCPos library, over LAN or serial, and receives the
 * result through the ITransactionDoneHandler callback. Each connect call creates a new PCPos,
 * registers this object as the listener, sets up the link and starts an asynchronous payment.
 * OnTransactionDone then maps the result to a POSResponse with a Persian-calendar timestamp.
 */
using System;
using System.Globalization;
using PlusDotNetDependencies.Tools;
using PosInterface;

namespace PlusDotNetDependencies.POS.IranKish
{
    internal class AsanPardakhtPOS : POSBase, ITransactionDoneHandler
    {
        private PCPos _pcPos;

        protected override ActionResult ConnectToLAN(string ipAddress, string port, PaymentData paymentData,
            DeviceInfo deviceInfo)
        {
            try
            {
                // Rejects amounts under four characters or outside the 32-bit range before any
                // connection is made.
                CheckAmount(paymentData.Amount.ToString());
                _pcPos = new PCPos(int.Parse(port));

                _pcPos.ListenPos(this);
                _pcPos.InitLAN(ipAddress);

                // A null TransactionNO is sent as an empty string.
                _pcPos.DoASyncPayment(paymentData.Amount.ToString(), "", paymentData.TransactionNO ?? "", DateTime.Now, this);
            }
            catch (Exception ex)
            {
                return ActionResult.UnSuccessResult(ex.Message);
            }

            return ActionResult.SuccessResult();
        }

        private void CheckAmount(string Amount)
        {
            int intOut = 0;
            bool result = Int32.TryParse(Amount, out intOut);
            if (Amount.Length < 4 || result == false)
            {
                throw new Exception("مبلغ خرید کالا نامعتبر است");
            }
        }

        protected override ActionResult ConnectToSerial(string com, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            try
            {
                // The serial path uses a fixed 17000 and 115200 baud, and it skips the amount
                // check that the LAN path performs.
                _pcPos = new PCPos(17000);

                _pcPos.ListenPos(this);
                _pcPos.InitSerial(com, 115200);

                _pcPos.DoASyncPayment(paymentData.Amount, "", paymentData.TransactionNO, DateTime.Now, this);
            }
            catch (Exception ex)
            {
                return ActionResult.UnSuccessResult(ex.Message);
            }

            return ActionResult.SuccessResult();
        }

        public override void ClosePort()
        {
            _pcPos?.Stop();
        }


        public void OnTransactionDone(TransactionResult result)
        {
            // An ErrorCode of 0 is the only success case; any other code is passed on with the
            // library's error message.
            if (result.ErrorCode == 0)
            {
                OnPOSResponsed(POSResponse.Successd(result.PaymentAmount, result.CardNumber,
                    GetPersianDateTime(result.DateTime),
                    "عملیات با موفقیت انجام شد.", result.RRN, result.ErrorCode.ToString(), result.TerminalId, result.Stan));
            }
            else
            {
                OnPOSResponsed(POSResponse.UnSuccessd(result.ErrorCode.ToString(), result.ErrorMsg));
            }
        }

        public void OnFinish(string message)
        {
        }

        public PosInquiryTitleResponseModel OnTitleRequest()
        {
            return null;
        }

        public void OnPosInquiryRequest(string data, string ip)
        {
        }

        /// <summary>
        /// Expects yyyyMMddHHmmss and rebuilds it as MM/dd/yyyy HH:mm:ss for an invariant-culture
        /// parse. It then formats the Persian-calendar date and time as year/month/day hour:minute
        /// with no zero padding, so minute 5 prints as "5". Short or invalid input falls back to
        /// the original text.
        /// </summary>
        private string GetPersianDateTime(string posDate)
        {
            try
            {
                var dt = Convert.ToDateTime(posDate.Substring(4, 2) + "/" + posDate.Substring(6, 2) + "/" +
                                            posDate.Substring(0, 4) + " " + posDate.Substring(8, 2) + ":" +
                                            posDate.Substring(10, 2) + ":" +
                                            posDate.Substring(12, 2), CultureInfo.InvariantCulture);
                PersianCalendar pc = new PersianCalendar();
                return String.Format("{0}/{1}/{2} {3}:{4}", pc.GetYear(dt),
                    pc.GetMonth(dt), pc.GetDayOfMonth(dt), pc.GetHour(dt), pc.GetMinute(dt));
            }
            catch (Exception)
            {
                return posDate;
            }
        }
    }
}
