using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.DBScale
{
    /// <summary>
    /// Single-scale variant. Of the two scale interfaces, only this one exposes reading the current
    /// weight.
    /// </summary>
    public interface IDBScale
    {
        event SendPartProgressChangedHandler SendPartProgressChanged;
        /// <summary>
        /// لیست هاي کالا را به ترازو می فرستد
        /// </summary>
        /// <param name="parts"></param>
        /// <param name="dBScaleConnection"></param>
        /// <returns></returns>
        ActionResult SendPatrs(System.Collections.Generic.IEnumerable<Part> parts,
            DBScaleConnectionInfo dBScaleConnection);

        /// <summary>
        /// لیست هاي کالا را از ترازو حذف می کند
        /// </summary>
        /// <param name="parts"></param>
        /// <param name="dBScaleConnection"></param>
        void DeletePatrs(System.Collections.Generic.IEnumerable<Part> parts, DBScaleConnectionInfo dBScaleConnection);

        ActionResultOfSalesInvoice GetSalesInvoice(string totalBarcode, DBScaleConnectionInfo dBScaleConnection);

        double GetWeight(DBScaleConnectionInfo dBScaleConnection);
    }
}
