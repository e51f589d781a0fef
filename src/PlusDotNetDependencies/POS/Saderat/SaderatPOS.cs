/*
 * Sends a purchase request to a terminal through the VPCPOS library and listens for the reply on a
 * background task. Each connect path builds a clsCommunication with its transport settings and
 * passes it to SendCommandToPOS. That method fills the shared request, sends it, starts Listening
 * and returns at once. Listening waits for the reply, maps its receive result and response code to
 * a POSResponse and raises it through the base class, while GetResponseMessage turns a two-digit
 * code into fixed text.
 */
using System;
using System.Threading.Tasks;
using PlusDotNetDependencies.Tools;
using VPCPOS;

namespace PlusDotNetDependencies.POS.Saderat
{
    class SaderatPOS : POSBase
    {
        /// <summary>
        /// Shared between SendCommandToPOS, which creates it for each send, and Listening, which
        /// reads the reply from it.
        /// </summary>
        private clsMessage transaction;
        /// <summary>
        /// Filled field by field on each send and then assigned to transaction.request.
        /// </summary>
        private clsMessage.request_s req;

        public override void ClosePort()
        {
            
        }

        protected override ActionResult ConnectToLAN(string ipAddress, string port, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            var clsCommunicationObj = new clsCommunication();
            // ConnType 1 is set on this network path and 0 on the serial path.
            clsCommunicationObj.ConnType = 1;
            clsCommunicationObj.IPAddress = ipAddress;
            // int.Parse runs before the try in SendCommandToPOS, so a non-numeric port throws to
            // the caller.
            clsCommunicationObj.IPPort = int.Parse(port);

            return SendCommandToPOS(paymentData, clsCommunicationObj);
        }

        private ActionResult SendCommandToPOS(PaymentData paymentData, clsCommunication clsCommunicationObj)
        {
            try
            {
                clsCommunicationObj.TimeOut = 120;
                // A fresh clsMessage per send, so Listening reads the reply from the object that
                // carried this request.
                transaction = new clsMessage();
                // Only these four request fields are set here; msgTyp marks a purchase and amount
                // is the ToString form of Amount.
                req.msgTyp = clsMessage.msgType.msgTypPurchaseRequest;
                req.bankId = 1;
                req.terminalID = "00000004";
                req.amount = paymentData.Amount.ToString();
                transaction.request = req;

                // A nonzero SendMessage result becomes an unsuccessful result with a fixed
                // message, and no listener is started.
                if ((transaction.SendMessage(0) != 0))
                {
                    return ActionResult.UnSuccessResult("خطا در ارسال");
                }
                
                // Listening blocks on ReceiveMessage, so it runs as a task and this method reports
                // success as soon as the request is sent; the final outcome comes only through
                // POSResponsed.
                Task.Factory.StartNew(Listening);

                return ActionResult.SuccessResult();
            }
            catch (Exception e)
            {
                // Exceptions from building or sending the request become an unsuccessful result
                // carrying the exception message.
                return ActionResult.UnSuccessResult(e.Message);
            }
        }

        private void Listening()
        {
            // ReceiveMessage's result picks the branch: 0 means a reply was parsed, -1 and -5 get
            // their own messages, and any other value is reported with the MAC error text.
            var result = transaction.ReceiveMessage(0);
            if (result == 0)
            {
                var rs = transaction.response;
                // The application code wins unless it is "00", in which case the switch code
                // decides. For example, App "00" with Switch "51" gives 51, and App "55" gives 55
                // whatever the switch says.
                var responseCode = rs.AppResponseCode == "00" ? rs.SwitchResponseCode : rs.AppResponseCode;
                // Only "00" after the choice above is success; every other code becomes an
                // unsuccessful response with its looked-up message.
                if (responseCode == "00")
                {
                    // Joins four, two and two characters of Datee with slashes, then a space and
                    // two plus two characters of Timee with a colon; strings shorter than these
                    // positions make Substring throw.
                    var dateTime = rs.Datee.Substring(0, 4) + "/" + rs.Datee.Substring(4, 2) + "/" + rs.Datee.Substring(6, 2) + " " + rs.Timee.Substring(0, 2) + ":" + rs.Timee.Substring(2, 2);
                    // long.Parse drops leading zeros from the amount, so "000000015000" becomes
                    // "15000", and NUL characters are stripped from the PAN. The full
                    // SystemTraceNumber fills the RRN slot, while the trace slot takes its last
                    // six characters, so "000123456789" gives "456789".
                    OnPOSResponsed(POSResponse.Successd(long.Parse(rs.Amount).ToString(), rs.PAN.Replace("\0", string.Empty), dateTime, GetResponseMessage(responseCode),
                        rs.SystemTraceNumber, responseCode, rs.TerminalID, rs.SystemTraceNumber.Substring(rs.SystemTraceNumber.Length - 6, 6)));
                }
                else
                {
                    OnPOSResponsed(POSResponse.UnSuccessd(responseCode, GetResponseMessage(responseCode)));
                }
            }
            else if (result == -1)
            {
                OnPOSResponsed(POSResponse.UnSuccessd("-1", "Message Parse Error"));
            }
            else if (result == -5)
            {
                OnPOSResponsed(POSResponse.UnSuccessd("-5", "خطای Time Out"));
            }
            else
            {
                OnPOSResponsed(POSResponse.UnSuccessd(result.ToString(), "Message MAC Error"));
            }
        }

      

        protected override ActionResult ConnectToSerial(string com, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            var clsCommunicationObj = new clsCommunication();
            clsCommunicationObj.ConnType = 0;
            // Removes every "COM" from the name and parses the rest, so "COM3" gives port 3; a
            // name that leaves non-digits makes int.Parse throw to the caller.
            clsCommunicationObj.PortNumber = int.Parse(com.Replace("COM", string.Empty));
            clsCommunicationObj.BaundRate = 115200;

            return SendCommandToPOS(paymentData, clsCommunicationObj);
        }

        /// <summary>
        /// Used for both the success code "00" and failure codes; any code not listed returns the
        /// default text.
        /// </summary>
        private string GetResponseMessage(string code)
        {
            switch (code)
            {
                case "00":
                    return "تراکنش موفق انجام شده است";
                case "01":
                    return "صادر کننده ی کارت از انجام تراکنش صرف نظر کرد";
                case "03":
                    return "پذیرنده فروشگاهی نامعتبر است";
                case "04":
                    return "کارت توسط دستگاه ضبط شود";
                case "05":
                    return "از انجام تراکنش صرفنظر شد";
                case "06":
                    return "بروز خطا";
                case "07":
                    return "به دلیل شرایط خاص کارت توسط دستگاه ضبط شود";
                case "08":
                    return "با تشخصی هویت دارنده کارت، تراکنش موفق می باشد";
                case "12":
                    return "تراکنش نامعتبر";
                case "14":
                    return "شماره کارت ارسالی نامعتبر است. وجود ندارد";
                case "15":
                    return "صادر کننده ی کارت نامعتبر است. وجود ندارد";
                case "16":
                    return "تراکنش مورد تایید است و اطلاعات شیار سوم کارت بروزرسانی شود";
                case "19":
                    return "تراکنش مجددا ارسال شود";
                case "23":
                    return "کارمزد ارسالی پذیرنده غیر قابل قبول است";
                case "30":
                    return "قالب پیام دارای اشکال است";
                case "31":
                    return "شناسه پذیرنده کارت نا معتبر است.پذیرنده توسط سوئیچ پشتیبانی نمیشود";
                case "33":
                    return "دوره معتبر بودن کارت سپری شده است.تاریخ انقضای کارت سپری شده است. کارت توسط دستگاه ضبط شود";
                case "34":
                    return "چون تراکنش در سیستم صادر کننده کارت تراکنش approval نبوده است بنابراین reversal آن نیز انجام نمیگیرد.کارت مظنون به تقلب است.کارت توسط دستگاه ضبط شود";
                case "36":
                    return "کارت به دلیل مسائل امنیتی باید پیگیری شود.کارت محدود شده است. کارت توسط دستگاه ضبط شود";
                case "38":
                    return "تعداد دفعات ورود رمز غلط بیش از حد مجاز است. کارت توسط دستگاه ضبط شود";
                case "39":
                    return "کارت حساب اعتباری ندارد";
                case "40":
                    return "درخواست یک عمل نامعین عملیات درخواستی پشتیبانی نمی گردد";
                case "41":
                    return "مسدود شدن حساب به دلیل اعلام مفقودی از طرف دارنده کارت به بانک یا مسدود موقت شدن حساب از طرف بانک کارت مفقود می باشد.کارت توسط دستگاه ضبط شود";
                case "42":
                    return "مسدود شدن دائمی حساب به دلیل اعلام دزدیده شدن کارت از طرف دارنده کارت به بانک یا مسدود شدن دائم حساب از طرف بانک کارت حساب عمومی ندارد";
                case "43":
                    return "کارت مسروقه میباشد.کارت توسط دستگاه ضبط شود";
                case "44":
                    return "کارت حساب سرمایه گذاری ندارد";
                case "51":
                    return "وجه درخواستی بیش از مقدار موجود در حساب است موجودی کافی نمیباشد";
                case "52":
                    return "کارت حساب جاری ندارد";
                case "53":
                    return "کارت حساب قرض الحسنه ندارد";
                case "54":
                    return "تاریخ انقضای کارت سپری شده است";
                case "55":
                    return "دارنده کارت، رمز را صحیح وارد نکرده است رمز کارت نامعتبر است";
                case "56":
                    return "شماره کارت دارای اشکال است کارت نامعتبر است";
                case "57":
                    return "تراکنش درخواستی برای این کارت مجاز نیست انجام تراکنش مربوطه توسط دارنده ی کارت مجاز نمیباشد";
                case "58":
                    return "تراکنش درخواستی برای این پذیرنده مجاز نیست انجام تراکنش مربوطه توسط پایانه ی انجام دهنده مجاز نمیباشد";
                case "59":
                    return "کارت مظنون به تقلب است";
                case "61":
                    return "این خطا برای آن دسته از کارتهایی رخ میدهد که برای حساب سقف برداشت تعریف شده باشد.در صورتی که مقدار وجه درخواستی بیش از این سقفباشد سیستم اعلام خطا میکند مبلغ تراکنش بیش از حد مجاز است";
                case "62":
                    return "کارت محدود شده است";
                case "63":
                    return "تمهیدات امنیتی نقض گردیده است";
                case "65":
                    return "محدودیت در تعداد برداشت از حسابتعداد درخواست تراکنش بیش از حد مجاز میباشد";
                case "67":
                    return "کارت توسط دستگاه ضبط شود";
                case "75":
                    return "تعداد رمز غلط از حد مجاز گذشته است تعداد دفعات ورود رمز غلط بیش از حد مجاز است";
                case "77":
                    return "Business Date نا معتبر است روز مالی تراکنش نامعتبر است";
                case "78":
                    return "کارت فعال نیست";
                case "79":
                    return "حساب متصل به کارت غیرفعال است حساب متصل به کارت نامعتبر است یا دارای اشکال است";
                case "80":
                    return "تراکنش موفق عمل نکرده است";
                case "83":
                    return "ارائه دهنده خدمات پرداخت یا سامانه شاپرک اعلام Sign Off نموده است";
                case "84":
                    return "وضعیت سامانه یا بانک مقصد تراکنش غیرفعال میباشد. ) Host Down )";
                case "86":
                    return "موسسه ارسال کننده، شاپرک یا مقصد تراکنش در حالت Sign Off است";
                case "90":
                    return "سوئیچ صادر کننده / شتاب غیر فعال است سامانه مقصد تراکنش در حال انجام عملیات پایان روز میباشد";
                case "91":
                    return "پس از اتمام زمان مورد نظر، جوابی از سیستم دریافت نشده است / سوئیچ صادر کننده، فعال نیست صادر کننده یا سوئیچ مقصد فعال نمیباشد. )مدت زمان انتضار برای دریافت پاسخپایان یافته است(";
                case "92":
                    return "شماره BIN بانک تعریف نشده است مسیر برای ارسال تراکنش به مقصد یافت نشد.)موسسه های اعلامی معتبر نیستند(";
                case "93":
                    return "تراکنش با موفقیت انجام نشد. )کمبود منابع و نقص موارد قانونی(";
                case "94":
                    return "ارسال تراکنش تکراری";
                case "96":
                    return "خطای داخلی سوئیچ کارت بروز خطای سیستمی در انجام تراکنش";
                case "97":
                    return "فرایند تغییر کلید برای صادر کنندهیا پذیرنده در حال انجام است";
                default:
                    return "کد خطا یافت نشد!";

            }
        }
    }
}
