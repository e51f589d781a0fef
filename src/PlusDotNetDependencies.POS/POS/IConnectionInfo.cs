/*
 * COM-visible contract implemented by ConnectionInfo, which assigns these members dispatch ids 20
 * to 26.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.POS
{
    [Guid("5FC01FB6-BABB-46CC-BB6A-277C939A8DE7")]
    [ComVisible(true)]
    public interface IConnectionInfo
    {
        /// <summary>
        /// Holds a ConnectionType value: Serial (1) or LAN (2).
        /// </summary>
        ConnectionType Type { get; set; }
        string COM { get; set; }
        string IPAddress { get; set; }
        string Port { get; set; }
        string Serial { get; set; }
        string AcceptorCode { get; set; }
        string TerminalNumber { get; set; }

    }
}
