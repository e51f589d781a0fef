using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.POS
{
    /// <summary>
    /// Members start at 1, so the default value 0 names neither.
    /// </summary>
    [Guid("A5D986FA-60FB-4C63-93BF-7B53B6CB11BC")]
    [ComVisible(true)]
    public enum ConnectionType
    {
        /// <summary>
        /// ارتباط از طریق پورت سریال
        /// </summary>
        Serial = 1,

        /// <summary>
        /// ارتباط از طریق شبکه
        /// </summary>
        LAN = 2,
    }
}
