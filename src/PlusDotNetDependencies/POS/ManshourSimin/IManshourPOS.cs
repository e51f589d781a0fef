/*
 * COM-visible interface with fixed dispatch IDs for a serial card reader: connect with a POS type,
 * COM port number, baud rate and payment data, switch its two LEDs, and dispose.
 */
using PlusDotNetDependencies.Tools;
using System.Runtime.InteropServices;
using PlusDotNetDependencies.POS.General;

namespace PlusDotNetDependencies.POS.ManshourSimin
{
    [ComVisible(true)]
    [GuidAttribute("D54A99DC-AC76-4CEC-B22B-3492C4C806C4")]
    public interface IManshourPOS
    {
        [DispId(1)]
        ActionResult ConnectToSerial(POSType posType, int comPortNumber, int baudRate, PaymentData paymentData);

        [DispId(2)]
        void ReverseLogoLEDState(bool on);

        [DispId(3)]
        void ReverseMoneyLEDState(bool on);

        [DispId(4)]
        void Dispose();
    }
}
