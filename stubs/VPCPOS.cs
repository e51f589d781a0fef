// Stand-in for the Bank Saderat PC-POS SDK (VPCPOS), which cannot be had here. Only the members that
// SaderatPOS uses; a sale is answered by the stand-in terminal, not a bank.
using Stubs;

namespace VPCPOS
{
    public class clsCommunication
    {
        public int ConnType { get; set; }
        public string IPAddress { get; set; }
        public int IPPort { get; set; }
        public int PortNumber { get; set; }
        public int BaundRate { get; set; }
        public int TimeOut { get; set; }
    }

    public class clsMessage
    {
        public enum msgType
        {
            msgTypPurchaseRequest
        }

        public struct request_s
        {
            public msgType msgTyp;
            public int bankId;
            public string terminalID;
            public string amount;
        }

        public struct response_s
        {
            public string AppResponseCode;
            public string SwitchResponseCode;
            public string Amount;
            public string PAN;
            // yyyyMMdd and HHmmss
            public string Datee;
            public string Timee;
            public string SystemTraceNumber;
            public string TerminalID;
        }

        private bool _sent;

        public request_s request;
        public response_s response;

        // 0: the request is sent.
        public int SendMessage(int timeout)
        {
            _sent = true;
            return 0;
        }

        // 0: response holds the terminal's answer to the request sent; -5 (time out) when nothing was sent.
        public int ReceiveMessage(int timeout)
        {
            if (!_sent)
            {
                return -5;
            }
            _sent = false;
            var trace = StubTerminal.NextTrace();
            response = new response_s
            {
                AppResponseCode = "00",
                SwitchResponseCode = StubTerminal.Approved ? "00" : StubTerminal.DeclineCode,
                Amount = request.amount,
                PAN = StubTerminal.MaskedCard,
                Datee = StubTerminal.Now("yyyyMMdd"),
                Timee = StubTerminal.Now("HHmmss"),
                SystemTraceNumber = StubTerminal.Rrn(trace),
                TerminalID = string.IsNullOrEmpty(request.terminalID) ? StubTerminal.TerminalId : request.terminalID
            };
            return 0;
        }
    }
}
