// Stand-in for the PosInterface part of the Asan Pardakht / Fanava PC-POS SDKs, which cannot be had here.
// Only the members that AsanPardakhtPOS and FanavaPos use; a sale is answered by the stand-in terminal, not a bank.
using System;
using Stubs;

namespace PosInterface
{
    public interface ITransactionDoneHandler
    {
        void OnTransactionDone(TransactionResult result);
        void OnFinish(string message);
        PosInquiryTitleResponseModel OnTitleRequest();
        void OnPosInquiryRequest(string data, string ip);
    }

    public class PosInquiryTitleResponseModel
    {
    }

    public class TransactionResult
    {
        public int ErrorCode { get; set; }
        public string ErrorMsg { get; set; }
        public string PaymentAmount { get; set; }
        public string CardNumber { get; set; }
        // yyyyMMddHHmmss
        public string DateTime { get; set; }
        public string RRN { get; set; }
        public string TerminalId { get; set; }
        public string Stan { get; set; }
    }

    public class PCPos
    {
        private ITransactionDoneHandler _listener;
        private bool _open;

        public PCPos(int port)
        {
        }

        public void ListenPos(ITransactionDoneHandler handler)
        {
            _listener = handler;
        }

        public void InitLAN(string ip)
        {
            _open = true;
        }

        public void InitSerial(string comPort, int baudRate)
        {
            _open = true;
        }

        // Returns at once; handler.OnTransactionDone (or the listener's, if handler is null) follows on a
        // pool thread unless stopped first.
        public void DoASyncPayment(string amount, string payId, string invoiceNo, DateTime requestTime, ITransactionDoneHandler handler)
        {
            if (!_open)
            {
                throw new InvalidOperationException("The PC-POS is not initialised.");
            }
            var target = handler ?? _listener;
            var trace = StubTerminal.NextTrace();
            var result = new TransactionResult
            {
                ErrorCode = StubTerminal.Approved ? 0 : StubTerminal.DeclineNumber,
                ErrorMsg = StubTerminal.Approved ? string.Empty : "Declined (" + StubTerminal.DeclineCode + ")",
                PaymentAmount = amount,
                CardNumber = StubTerminal.MaskedCard,
                DateTime = StubTerminal.Now("yyyyMMddHHmmss"),
                RRN = StubTerminal.Rrn(trace),
                TerminalId = StubTerminal.TerminalId,
                Stan = StubTerminal.Stan(trace)
            };
            StubTerminal.Later(() =>
            {
                if (_open && target != null)
                {
                    target.OnTransactionDone(result);
                }
            });
        }

        public void Stop()
        {
            _open = false;
        }
    }
}
