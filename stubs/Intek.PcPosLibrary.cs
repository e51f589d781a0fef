// Stand-in for the Parsian (Intek) PC-POS SDK (Intek.PcPosLibrary), which cannot be had here. Only the
// members that ParsianPOS calls; a sale is answered by the stand-in terminal, not a bank.
using System;
using Stubs;

namespace Intek.PcPosLibrary
{
    public class Response
    {
        private readonly string _resp;
        private readonly string _amount;
        private readonly string _pan;
        private readonly string _date;
        private readonly string _rrn;
        private readonly string _terminal;
        private readonly string _trace;

        public Response(string resp, string amount, string pan, string date, string rrn, string terminal, string trace)
        {
            _resp = resp;
            _amount = amount;
            _pan = pan;
            _date = date;
            _rrn = rrn;
            _terminal = terminal;
            _trace = trace;
        }

        // The bare response code, "00" on approval.
        public string GetTrxnResp()
        {
            return _resp;
        }

        public string GetAmount()
        {
            return "Amount=" + _amount;
        }

        public string GetPANID()
        {
            return "PANID=" + _pan;
        }

        public string GetTrxnDate()
        {
            return "TrxnDate=" + _date;
        }

        public string GetTrxnRRN()
        {
            return "TrxnRRN=" + _rrn;
        }

        public string GetTerminalID()
        {
            return "TerminalID=" + _terminal;
        }

        public string GetTraceNo()
        {
            return "TraceNo=" + _trace;
        }

        public override string ToString()
        {
            return "TrxnResp=" + _resp + "\n" + GetAmount() + "\n" + GetPANID() + "\n" + GetTrxnDate() + "\n"
                + GetTrxnRRN() + "\n" + GetTerminalID() + "\n" + GetTraceNo();
        }
    }

    public class PCPOS
    {
        public enum cnType
        {
            LAN,
            SERIAL
        }

        // Raised with the raw answer; Response holds it parsed.
        public event Action<string> GetResponse;

        public cnType ConnectionType { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public string ComPort { get; set; }
        public string Amount { get; set; }
        public string Currency { get; set; }
        public string PrCode { get; set; }
        public string R1Holder { get; set; }
        public string R2Merchant { get; set; }
        public string T1Holder { get; set; }
        public string T2Merchant { get; set; }
        public string ServiceGroup { get; set; }
        public string Settel { get; set; }
        public string KeyValue { get; set; }

        public Response Response { get; private set; }

        // Returns at once; Response is set and GetResponse raised on a pool thread.
        public void send_transaction()
        {
            var trace = StubTerminal.NextTrace();
            var response = new Response(
                StubTerminal.Approved ? "00" : StubTerminal.DeclineCode,
                Amount,
                StubTerminal.MaskedCard,
                StubTerminal.Now("yyyy/MM/dd HH:mm:ss"),
                StubTerminal.Rrn(trace),
                StubTerminal.TerminalId,
                StubTerminal.Stan(trace));
            StubTerminal.Later(() =>
            {
                Response = response;
                GetResponse?.Invoke(response.ToString());
            });
        }
    }
}
