/*
 * COM-visible contract for transaction details implemented by PaymentData; every member, Amount
 * and Date included, is a settable string.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.POS
{
    [Guid("9D976A52-F3D4-493C-A322-4AE926918B84")]
    [ComVisible(true)]
    public interface IPaymentData
    {
        string TransactionNO { get; set; }
        string Customer { get; set; }
        string Date { get; set; }
        string Amount { get; set; }
        string Merchant { get; set; }

    }
}
