/*
 * COM-visible read-only view of a POS operation result, implemented by POSResponse, whose static
 * factories fill these members.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.POS
{
    [Guid("32AE8BA0-7368-480F-81C4-874D1D71FA9C")]
    [ComVisible(true)]
    public interface IPOSResponse
    {
        string Amount { get; }
        string CardNumber { get; }
        string DateTime { get; }
        string Message { get; }
        string ReferenceNumber { get; }
        string ResponseCode { get; }
        string TerminalId { get; }
        string TraceNumber { get; }
        /// <summary>
        /// Results from UnSuccessd are false and carry only ResponseCode and Message.
        /// </summary>
        bool IsSuccessful { get; }

    }
}
