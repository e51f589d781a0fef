using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.POS
{
    /// <summary>
    /// مدل داده خروجی دستگاه پوز پس از انجام عملیاتی
    /// </summary>
    [Guid("8E41FDB3-CD6C-4C59-9645-741981B3F331")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class POSResponse : IPOSResponse
    {
        /// <summary>
        /// وضعیت پایانی عملیات را مشخص نماید
        /// </summary>
        [DispId(2)]
        public bool IsSuccessful { get; set; }

        /// <summary>
        /// مبلغ رد و بدل شده از یکدستگاه بر پوز
        /// </summary>
        [DispId(20)]
        public string Amount { get; set; }

        /// <summary>
        /// شماره کارت خواننده شده توسط پوز یا وارد شده توسط کاربر
        /// </summary>
        [DispId(21)]
        public string CardNumber { get; set; }

        /// <summary>
        /// تاریخ و زمان انجام عملیات مالی
        /// </summary>
        [DispId(22)]
        public string DateTime { get; set; }

        /// <summary>
        /// پیغام خطایی در ارتباط با عملیات مالی
        /// </summary>
        [DispId(23)]
        public string Message { get; set; }

        /// <summary>
        /// شماره ارجاع تراکنش
        /// </summary>
        [DispId(24)]
        public string ReferenceNumber { get; set; }

        /// <summary>
        /// کد پاسخی سمت پوز پس از انجام عملیات مالی
        /// </summary>
        [DispId(25)]
        public string ResponseCode { get; set; }

        /// <summary>
        /// کد ترمینال متصل به پوز
        /// </summary>
        [DispId(26)]
        public string TerminalId { get; set; }

        /// <summary>
        /// شماره ردیابی تراکنش مالی
        /// </summary>
        [DispId(27)]
        public string TraceNumber { get; set; }

        /// <summary>
        /// Builds a response with IsSuccessful true; every value is stored as given, with no format
        /// or null check.
        /// </summary>
        public static POSResponse Successd(string amount, string cardNumber, string dateTime, string message,
            string referenceNumber, string responseCode, string terminalId, string traceNumber)
        {
            return new POSResponse(amount, cardNumber, dateTime, message, referenceNumber, responseCode, terminalId, traceNumber);
        }

        /// <summary>
        /// Builds a failed response holding only code and message; amount, card, trace and the
        /// other fields stay null.
        /// </summary>
        public static POSResponse UnSuccessd(string responseCode, string message)
        {
            return new POSResponse(responseCode, message);
        }

        /// <summary>
        /// The public parameterless constructor lets COM create the class; IsSuccessful then
        /// defaults to false.
        /// </summary>
        public POSResponse() { }

        private POSResponse(string responseCode, string message)
        {
            IsSuccessful = false;
            ResponseCode = responseCode;
            Message = message;
        }

        /// <summary>
        /// Parameter order matches Successd; since all are strings, swapped arguments still compile
        /// and land in the wrong fields.
        /// </summary>
        private POSResponse(string amount, string cardNumber, string dateTime, string message,
            string referenceNumber, string responseCode, string terminalId, string traceNumber)
        {
            Amount = amount;
            Message = message;
            ResponseCode = responseCode;
            TerminalId = terminalId;
            CardNumber = cardNumber;
            TraceNumber = traceNumber;
            IsSuccessful = true;
            DateTime = dateTime;
            ReferenceNumber = referenceNumber;
        }
    }
}
