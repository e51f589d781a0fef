/*
 * COM-visible second display contract. Connect takes an IP string, and StartNewInvoice, SendItem
 * and End carry the invoice data. Price and total are passed as strings.
 */
using System.Runtime.InteropServices;
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.SecondDisplay
{
    [ComVisible(true)]
    [GuidAttribute("865BF29A-5889-48C9-92ED-61046AED424B")]
    public interface IManshourSecondDisplay
    {
        [DispId(1)]
        ActionResult Connect(string ip);

        [DispId(2)]
        void StartNewInvoice();

        [DispId(3)]
        void SendItem(int id, string name, int count, string price);

        [DispId(4)]
        void End(string totalsum, int service, int tax);

        [DispId(5)]
        void EndListen();
    }
}
