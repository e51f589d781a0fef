// Stand-in for the Saman Kish PC-POS SDK (SSP1126.PcPos), which cannot be had here. Only the members
// that SamanPOS calls; a sale is answered by the stand-in terminal, not a bank.
using System;
using SSP1126.PcPos.Infrastructure;
using Stubs;

namespace SSP1126.PcPos.Infrastructure
{
    public enum ResponseLanguage
    {
        Persian
    }

    public enum AsyncType
    {
        Sync,
        Async
    }

    public enum TransactionType
    {
        None,
        PcStarterPurchase,
        PcStarterPurchase_Balance
    }
}

namespace SSP1126.PcPos.BaseClasses
{
    public delegate void PosResultReceivedHandler(PosResult posResult);

    public class PosResult
    {
        public string ResponseCode { get; set; }
        public string ResponseDescription { get; set; }
        public string ReqAmount { get; set; }
        public string CardNumberMask { get; set; }
        public string TxnDate { get; set; }
        public string RRN { get; set; }
        public string TerminalId { get; set; }
        public string TraceNumber { get; set; }
    }

    public class PcPosFactory : IDisposable
    {
        private string _lan;
        private string _com;
        private AsyncType _asyncType;
        private TransactionType _transactionType = TransactionType.None;
        private bool _open;

        public event PosResultReceivedHandler PosResultReceived;

        public void SetLan(string ip)
        {
            _lan = ip;
            _com = null;
        }

        public void SetCom(string com)
        {
            _com = com;
            _lan = null;
        }

        public void Initialization(ResponseLanguage language, int timeout, AsyncType asyncType)
        {
            if (_lan == null && _com == null)
            {
                throw new InvalidOperationException("Neither a LAN address nor a COM port is set.");
            }
            _asyncType = asyncType;
            _open = true;
        }

        // Async: returns at once and PosResultReceived follows on a pool thread unless disposed first.
        // Sync: PosResultReceived is raised before this returns.
        public void PcStarterPurchase(string amount, string field1, string field2, string field3, string field4, string field5)
        {
            _transactionType = TransactionType.PcStarterPurchase;
            var trace = StubTerminal.NextTrace();
            var result = new PosResult
            {
                ResponseCode = StubTerminal.Approved ? "00" : StubTerminal.DeclineCode,
                ResponseDescription = StubTerminal.Approved ? "Approved" : "Declined",
                ReqAmount = amount,
                CardNumberMask = StubTerminal.MaskedCard,
                TxnDate = StubTerminal.Now("yyyy/MM/dd HH:mm:ss"),
                RRN = StubTerminal.Rrn(trace),
                TerminalId = StubTerminal.TerminalId,
                TraceNumber = StubTerminal.Stan(trace)
            };
            if (_asyncType == AsyncType.Async)
            {
                StubTerminal.Later(() => Answer(result));
            }
            else
            {
                Answer(result);
            }
        }

        public TransactionType GetTransactionType()
        {
            return _transactionType;
        }

        public void Dispose()
        {
            _open = false;
        }

        private void Answer(PosResult result)
        {
            if (_open)
            {
                PosResultReceived?.Invoke(result);
            }
        }
    }
}
