using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.POS
{
    /// <summary>
    /// Exposed to COM only through IPaymentData, since no class interface is generated. Fixed
    /// DispIds 20 to 24 keep dispatch ids independent of member order.
    /// </summary>
    [Guid("B0C75A87-497A-4260-8606-AAB851924313")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class PaymentData : IPaymentData
    {
        /// <summary>
        /// شماره تراکنش
        /// </summary>
        [DispId(20)]
        public string TransactionNO { get; set; }

        /// <summary>
        /// نام مشتری
        /// </summary>
        [DispId(21)]
        public string Customer { get; set; }

        /// <summary>
        /// تاریخ تراکنش
        /// </summary>
        [DispId(22)]
        public string Date { get; set; }

        /// <summary>
        /// مبلغ تراکنش
        /// </summary>
        [DispId(23)]
        public string Amount { get; set; }

        /// <summary>
        /// نام پذیرنده
        /// </summary>
        [DispId(24)]
        public string Merchant { get; set; }

    }
}
