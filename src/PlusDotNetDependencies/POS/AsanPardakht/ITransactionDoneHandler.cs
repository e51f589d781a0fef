/*
 * Callback contract for a POS session covering a finish message, inquiry requests with data and
 * IP, a title lookup, and transaction results.
 */
namespace PlusDotNetDependencies.POS.AsanPardakht
{
    public interface ITransactionDoneHandler
    {
        void OnFinish(string message);
        void OnPosInquiryRequest(string data, string ip);
        PosInterface.PosInquiryTitleResponseModel OnTitleRequest();
        void OnTransactionDone(PosInterface.TransactionResult result);
    }
}
