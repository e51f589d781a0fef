using System.Collections.Generic;
using PlusDotNetDependencies.Scales.General;
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.DBScale
{
    /// <summary>
    /// Offers the same operations as IDBScale, but each call takes a ScaleType. One object can
    /// therefore serve several scale models.
    /// </summary>
    public interface IGeneralDBScale
    {
        /// <summary>
        /// Uses the same delegate as IDBScale, so one handler can subscribe to either interface.
        /// </summary>
        event SendPartProgressChangedHandler SendPartProgressChanged;
        /// <summary>
        /// لیست هاي کالا را به ترازو می فرستد
        /// </summary>
        /// <param name="scaleType"></param>
        /// <param name="parts"></param>
        /// <param name="dBScaleConnection"></param>
        /// <returns></returns>
        ActionResult SendPatrs(ScaleType scaleType, IEnumerable<Part> parts,
            DBScaleConnectionInfo dBScaleConnection);

        /// <summary>
        /// لیست هاي کالا را از ترازو حذف می کند
        /// </summary>
        /// <param name="scaleType"></param>
        /// <param name="parts"></param>
        /// <param name="dBScaleConnection"></param>
        void DeletePatrs(ScaleType scaleType, IEnumerable<Part> parts, DBScaleConnectionInfo dBScaleConnection);

        /// <summary>
        /// فاکتور فروش را از ترازو می گیرد
        /// </summary>
        /// <param name="scaleType"></param>
        /// <param name="totalBarcode"></param>
        /// <param name="dBScaleConnection"></param>
        /// <returns></returns>
        ActionResultOfSalesInvoice GetSalesInvoice(ScaleType scaleType, string totalBarcode, DBScaleConnectionInfo dBScaleConnection);
    }
}
