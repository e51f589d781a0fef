using System.Runtime.InteropServices;
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.POS.General
{
    /// <summary>
    /// The explicit DispIds keep late-bound calls stable even if members are reordered. Keep them
    /// when editing.
    /// </summary>
    [GuidAttribute("377B61E2-65A0-43BF-B149-A2D41146AADA")]
    [ComVisible(true)]
    public interface IGeneralPOS
    {
        /// <summary>
        /// به کارتخوان متصل می شود
        /// </summary>
        /// <param name="posTypeID"></param>
        /// <param name="connectionInfo"></param>
        /// <param name="paymentData"></param>
        /// <returns></returns>
        [DispId(1)]
        ActionResult Connect(int posTypeID, ConnectionInfo connectionInfo, PaymentData paymentData);

        /// <summary>
        /// ارتباط برقرار شده با کارتخوان را می بندد
        /// </summary>
        [DispId(2)]
        void Close();
    }
}
