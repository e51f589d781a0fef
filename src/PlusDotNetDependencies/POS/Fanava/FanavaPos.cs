/*
 * Drives a card terminal through the Commander.POSManager singleton, over a network address or a
 * serial port. Each connect call checks the amount, initializes the manager, runs the blocking
 * purchase call on a background task and returns at once. ToPOSResponse converts the returned
 * bean, and the result is raised through OnPOSResponsed. The ITransactionDoneHandler members are
 * empty, so results come only from the purchase call's return value.
 */
using PlusDotNetDependencies.Tools;
using System;
using System.Threading.Tasks;

namespace PlusDotNetDependencies.POS.Fanava
{
    public class FanavaPos : POSBase,PosInterface.ITransactionDoneHandler
    {
        /// <summary>
        /// Static, so all instances share the serial initialization. It is done once per process
        /// after it first succeeds, and a failed Init is tried again on the next call.
        /// </summary>
        private static bool _firstInit = false;
        protected override ActionResult ConnectToLAN(string ipAddress, string port, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            try
            {
                // CheckAmount throws on a bad amount, and the catch turns that into a failure
                // result.
                CheckAmount(paymentData.Amount.ToString());
                // The network path initializes on every call, unlike the serial path.
                var res=Commander.POSManager.Instance.Init(ipAddress, Convert.ToInt32(port));

                if (res)
                {
                    Task.Factory.StartNew(SendValue, new FanavaReq() { PaymentData = paymentData });
                    return ActionResult.SuccessResult();
                }
                else
                    return ActionResult.UnSuccessResult("ارتباط با پوز برقرار نشد.");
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
                CheckAmount(paymentData.Amount.ToString());

                if (_firstInit==false)
                    _firstInit = Commander.POSManager.Instance.Init(com, "2400", 60);

                if (_firstInit) {
                    Task.Factory.StartNew(SendValueSerial, new FanavaReq() { PaymentData = paymentData });
                    return ActionResult.SuccessResult();
                }
                else
                    return ActionResult.UnSuccessResult("ارتباط با پوز برقرار نشد.");
            }
            catch (Exception ex)
            {
                return ActionResult.UnSuccessResult(ex.Message);
            }
        }
        /// <summary>
        /// Runs on a task because PurchaseById blocks until the terminal answers.
        /// </summary>
        private void SendValue(object payObject) {
            var req =(FanavaReq) payObject;
           var res= Commander.POSManager.Instance.PurchaseById(req.PaymentData.Amount.ToString(),"",Protocol.Enums.CodePages.ISIRI3342,Protocol.Enums.PrintTypes.None);

            OnPOSResponsed(ToPOSResponse(res, req.PaymentData.Amount.ToString()));

        }

        private void SendValueSerial(object payObject)
        {
            var req = (FanavaReq)payObject;
            var res = Commander.POSManager.Instance.Purchase(req.PaymentData.Amount.ToString(), "", Protocol.Enums.CodePages.ISIRI3342, Protocol.Enums.PrintTypes.None,false);

            OnPOSResponsed(ToPOSResponse(res, req.PaymentData.Amount.ToString()));

        }

        /// <summary>
        /// Success requires both a successful call and a terminal response code of "00". A
        /// successful call with any other code is reported as a failure with its ErrorCode.
        /// </summary>
        private POSResponse ToPOSResponse(Commander.Bean.ResponseBean res,string amount)
        {
            if (res.Success && res.TransactionInfo.J_ResponseCode== "00")
            {
                // Terminal fields pass through GetTrueValue to remove NUL padding.
                return POSResponse.Successd(amount, GetTrueValue(res.TransactionInfo.J_CardNo),
                    GetTrueValue(res.TransactionInfo.J_Date), "",
                    GetTrueValue(res.TransactionInfo.J_RRN), GetTrueValue(res.ErrorCode.ToString()),
                    "", "");
            }
            return POSResponse.UnSuccessd(res.ErrorCode.ToString(), GetMessage(res.ErrorCode.ToString()));
        }

        /// <summary>
        /// Maps the communication error codes 201-205 to Persian texts; any other code gets a
        /// generic text that ends with the code.
        /// </summary>
        private string GetMessage(string errorCode) { 
        // 201	خطا در ارتباط با دستگاه کارت خوان	Serial or Network Port is not accessible
        // 202	خطا در ارسال اطلاعات از رایانه به دستگاه کارت خوان	Failure sending data to POS terminal
        // 203	اطلاعات از رایانه به دستگاه کارت خوان ارسال شده ولی پاسخی دریافت نشد.	POS terminal received data ,but returned no response
        // 204	اطلاعات از دستگاه کارتخوان با فرمت ناصحیح به رایانه ارسال گردید	Data returned from POS terminal to PC was corrupted
        // 205	اطلاعات از دستگاه کارت خوان به رایانه با موفقیت ارسال نگردیده	Failure receiving data from POS terminal to PC

            switch (errorCode)
            {
                case "201":
                    return "خطا در ارتباط با دستگاه کارت خوان";
                case "202":
                    return "خطا در ارسال اطلاعات از رایانه به دستگاه کارت خوان";
                case "203":
                    return "اطلاعات از رایانه به دستگاه کارت خوان ارسال شده ولی پاسخی دریافت نشد.";
                case "204":
                    return "اطلاعات از دستگاه کارتخوان با فرمت ناصحیح به رایانه ارسال گردید";
                case "205":
                    return "اطلاعات از دستگاه کارت خوان به رایانه با موفقیت ارسال نگردیده";
                default:
                    return "خطای ناشناخته با کد خطای "+ errorCode;
            }
        }
        /// <summary>
        /// Removes NUL characters and surrounding whitespace, so "1234\0\0 " becomes "1234"; a null
        /// value throws.
        /// </summary>
        private string GetTrueValue(string value)
        {
            value = value.Replace("\0", "").Trim();
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
            return string.Empty;
        }


        /// <summary>
        /// Rejects text under four characters or outside the 32-bit integer range, so "999" and
        /// "3000000000" both fail.
        /// </summary>
        private void CheckAmount(string Amount)
        {
            int intOut = 0;
            bool successfulParse = Int32.TryParse(Amount, out intOut);
            if (Amount.Length < 4 || successfulParse == false)
            {
                throw new Exception("مبلغ خرید کالا نامعتبر است");
            }
        }

        public override void ClosePort()
        {
        }

        /// <summary>
        /// The handler callbacks are left empty here; results are taken from the purchase return
        /// value instead.
        /// </summary>
        public void OnTransactionDone(PosInterface.TransactionResult result)
        {

        }

        public void OnFinish(string message)
        {
        }

        public PosInterface.PosInquiryTitleResponseModel OnTitleRequest()
        {
            return null;
        }

        public void OnPosInquiryRequest(string data, string ip)
        {
        }
    }

    internal class FanavaReq { 
        public PaymentData PaymentData { get; set; }
    }
}
