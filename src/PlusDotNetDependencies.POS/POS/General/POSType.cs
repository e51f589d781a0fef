/*
 * Lists the POS providers as a COM-visible enum with explicit integer values, so COM and .NET
 * callers agree on the same numbers.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.POS.General
{
    /// <summary>
    /// نوع بانک مورد استفاده اداری پوز
    /// </summary>
    [Guid("B84A7CC5-5479-4C53-8F7E-66BDEEEF70FB")]
    [ComVisible(true)]
    public enum POSType
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 matches no named member.
        /// </summary>
        Pasargad = 1,
        Saman = 2,
        Kartdamavand = 3,
        Ap = 4,
        Sadad = 5,
        Parsian = 6,
        Pardakhtnovin = 7,
        Irankish = 8,
        Behpardakht = 9,
        Fanava = 10,
        Mabnakart = 11,
        Sayankart = 12,
        Sepehr = 13,
        Zarinpal = 14,
        OmidPay = 15,
        Melli = 16,
        Eghtesad = 17,
        AsanPardakht = 18,
        Saderat = 19,
        Ayan = 20,
        Day = 21
    }
}
