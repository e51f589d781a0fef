using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.POS
{
    /// <summary>
    /// مدل ورودی دستگاه پوز به دستگاه
    /// </summary>
    [Guid("44BFECA9-179C-497E-88DD-9F314998E078")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class ConnectionInfo : IConnectionInfo
    {
        /// <summary>
        /// پورت ارتباطی
        /// </summary>
        [DispId(20)]
        public string COM { get; set; }

        /// <summary>
        /// آدرس آی پی
        /// </summary>
        [DispId(21)]
        public string IPAddress { get; set; }

        /// <summary>
        /// پورت آی پی
        /// </summary>
        [DispId(22)]
        public string Port { get; set; }

        /// <summary>
        /// نوع ارتباط پوز
        /// </summary>
        [DispId(23)]
        public ConnectionType Type { get; set; }

        /// <summary>
        /// سریال پوز
        /// </summary>
        [DispId(24)]
        public string Serial { get; set; }

        /// <summary>
        /// کد پذیرنده 
        /// </summary>
        [DispId(25)]
        public string AcceptorCode { get; set; }

        /// <summary>
        /// کد ترمینال
        /// </summary>
        [DispId(26)]
        public string TerminalNumber { get; set; }

    }
}
