// Stand-in for the Fanava PC-POS SDK (Commander, Commander.Bean, Protocol.Enums), which cannot be had
// here. Only the members that FanavaPos calls; a sale is answered by the stand-in terminal, not a bank.
using Commander.Bean;
using Protocol.Enums;
using Stubs;

namespace Protocol.Enums
{
    public enum CodePages
    {
        ISIRI3342
    }

    public enum PrintTypes
    {
        None
    }
}

namespace Commander.Bean
{
    public class TransactionInfoBean
    {
        public string J_ResponseCode { get; set; }
        public string J_CardNo { get; set; }
        public string J_Date { get; set; }
        public string J_RRN { get; set; }
    }

    public class ResponseBean
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public TransactionInfoBean TransactionInfo { get; set; }
    }
}

namespace Commander
{
    public class POSManager
    {
        private static readonly POSManager _instance = new POSManager();
        private bool _initialised;

        public static POSManager Instance
        {
            get { return _instance; }
        }

        public bool Init(string ip, int port)
        {
            _initialised = true;
            return true;
        }

        public bool Init(string comPort, string baudRate, int timeout)
        {
            _initialised = true;
            return true;
        }

        // Synchronous: returns the terminal's answer.
        public ResponseBean PurchaseById(string amount, string id, CodePages codePage, PrintTypes printType)
        {
            return Sale();
        }

        // Synchronous: returns the terminal's answer.
        public ResponseBean Purchase(string amount, string id, CodePages codePage, PrintTypes printType, bool flag)
        {
            return Sale();
        }

        private ResponseBean Sale()
        {
            if (!_initialised)
            {
                // 201: the port is not accessible.
                return new ResponseBean { Success = false, ErrorCode = 201, TransactionInfo = new TransactionInfoBean() };
            }
            var trace = StubTerminal.NextTrace();
            return new ResponseBean
            {
                Success = true,
                ErrorCode = 0,
                TransactionInfo = new TransactionInfoBean
                {
                    J_ResponseCode = StubTerminal.Approved ? "00" : StubTerminal.DeclineCode,
                    J_CardNo = StubTerminal.MaskedCard,
                    J_Date = StubTerminal.Now("yyyy/MM/dd HH:mm:ss"),
                    J_RRN = StubTerminal.Rrn(trace)
                }
            };
        }
    }
}
