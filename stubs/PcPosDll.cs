// Stand-in for the Bank Melli PC-POS SDK (PcPosDll), which cannot be had here. Only the members that
// MelliPOS calls; a sale is answered by the stand-in terminal, not a bank.
using System;
using Stubs;

namespace PcPosDll
{
    public enum PcPosConnectionType
    {
        Serial,
        Tcp
    }

    public class PosResult
    {
        public string ResponseCode { get; set; }
        public string Amount { get; set; }
        public string CardNo { get; set; }
        public string TransactionDate { get; set; }
        public string TransactionTime { get; set; }
        public string OptionalField { get; set; }
        public string PcPosStatus { get; set; }
        public string Rrn { get; set; }
        public string Terminal { get; set; }
        public string TransactionNo { get; set; }
    }

    public class PcPosBusiness
    {
        private bool _open;

        public event EventHandler<PosResult> OnPcPosResult;

        public int[] PcPosRetryTimeOut { get; set; }
        public int[] PcPosResponseTimeout { get; set; }
        public string PcPosIp { get; set; }
        public int PcPosPort { get; set; }
        public string ComPortName { get; set; }
        public PcPosConnectionType PcPosMode { get; set; }
        public string Pc2PosAmount { get; set; }

        // Returns at once; the result event follows on a pool thread unless the operation is aborted first.
        public void AsyncPcPosSaleTransaction()
        {
            _open = true;
            var trace = StubTerminal.NextTrace();
            var result = new PosResult
            {
                ResponseCode = StubTerminal.Approved ? "00" : StubTerminal.DeclineCode,
                Amount = Pc2PosAmount,
                CardNo = StubTerminal.MaskedCard,
                TransactionDate = StubTerminal.Now("yyyy/MM/dd"),
                TransactionTime = StubTerminal.Now("HH:mm:ss"),
                OptionalField = string.Empty,
                PcPosStatus = StubTerminal.Approved ? "Approved" : "Declined",
                Rrn = StubTerminal.Rrn(trace),
                Terminal = StubTerminal.TerminalId,
                TransactionNo = StubTerminal.Stan(trace)
            };
            StubTerminal.Later(() =>
            {
                if (_open)
                {
                    OnPcPosResult?.Invoke(this, result);
                }
            });
        }

        public void AbortPcPosOperation()
        {
            _open = false;
        }
    }
}
