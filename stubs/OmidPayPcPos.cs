// Stand-in for the OmidPay (Pasargad) PC-POS SDK (OmidPayPcPos), which cannot be had here. Only the
// members that OmidPayPOS calls; a sale is answered by the stand-in terminal, not a bank.
using System;
using Stubs;

namespace OmidPayPcPos
{
    public class OmidPayResponse
    {
        public string ResponseCode { get; set; }
        public string ErrorDescription { get; set; }
        public string CardNo { get; set; }
        public string Date { get; set; }
        public string RRN { get; set; }
        public string TermNo { get; set; }
        public string TraceNo { get; set; }
    }

    public class OmidPayPcPosClass
    {
        public enum POSAPPTYPE
        {
            PcPos
        }

        private bool _closed;

        // Synchronous; ResponseCode "00" on approval.
        public OmidPayResponse DoTcpTransaction(string ip, int port, string amount, string payId, string message, POSAPPTYPE appType)
        {
            return Sale(amount, "00");
        }

        // Synchronous (serial); ResponseCode "0" on approval.
        public OmidPayResponse DoTransaction(string amount, string comPort, string payId, string message)
        {
            return Sale(amount, "0");
        }

        public void ClosePort()
        {
            _closed = true;
        }

        private OmidPayResponse Sale(string amount, string approvedCode)
        {
            if (_closed)
            {
                throw new InvalidOperationException("The port is closed.");
            }
            var trace = StubTerminal.NextTrace();
            return new OmidPayResponse
            {
                ResponseCode = StubTerminal.Approved ? approvedCode : StubTerminal.DeclineCode,
                ErrorDescription = StubTerminal.Approved ? "Approved" : "Declined",
                CardNo = StubTerminal.MaskedCard,
                Date = StubTerminal.Now("yyyy/MM/dd HH:mm:ss"),
                RRN = StubTerminal.Rrn(trace),
                TermNo = StubTerminal.TerminalId,
                TraceNo = StubTerminal.Stan(trace)
            };
        }
    }
}
