using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.POS
{
    public delegate void POSResponseHandler(POSResponse response);

    public interface IPOS
    {
        event POSResponseHandler POSResponsed;

        /// <summary>
        /// بر اساس نوع دستگاه و اتصالی که انتخاب می شود به کارتخوان متصل می شود
        /// </summary>
        /// <param name="connectionInfo"></param>
        /// <param name="paymentData"></param>
        /// <returns></returns>
        ActionResult Connect(ConnectionInfo connectionInfo, PaymentData paymentData);

        void ClosePort();
    }
}
