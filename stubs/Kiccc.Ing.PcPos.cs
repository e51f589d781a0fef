// Stand-in for the Iran Kish (Ingenico) PC-POS SDK (Kiccc.Ing.PcPos), which cannot be had here. Only the
// members that IranKishPOS calls; a sale is answered by the stand-in terminal, not a bank.
using System;
using System.Security;
using Kiccc.Ing.PcPos.Core;
using Stubs;

namespace Kiccc.Ing.PcPos
{
    public class ResponseReceivedEventArgs : EventArgs
    {
        public ResponseReceivedEventArgs(string response)
        {
            Response = response;
        }

        // The terminal's answer as an XML <Response> element.
        public string Response { get; private set; }
    }
}

namespace Kiccc.Ing.PcPos.Core
{
    public abstract class IngenicoBase
    {
        private string _serial;
        private string _terminal;
        private bool _open;

        public event EventHandler<ResponseReceivedEventArgs> ResponseReceived;

        protected void Initiate(string serial, string terminal)
        {
            _serial = serial;
            _terminal = terminal;
            _open = true;
        }

        // Returns at once; ResponseReceived follows on a pool thread unless the service is reset or terminated first.
        public void BeginSale(string amount)
        {
            if (!_open)
            {
                throw new InvalidOperationException("The service is not initiated.");
            }
            var trace = StubTerminal.NextTrace();
            var xml = "<Response>"
                + Element("RRN", StubTerminal.Rrn(trace))
                + Element("RespCode", StubTerminal.Approved ? "00" : StubTerminal.DeclineCode)
                + Element("SerialNo", _serial)
                + Element("TransactionDate", StubTerminal.Now("yyyy/MM/dd"))
                + Element("TransactionTime", StubTerminal.Now("HH:mm:ss"))
                + Element("Amount", amount)
                + Element("TerminalId", string.IsNullOrEmpty(_terminal) ? StubTerminal.TerminalId : _terminal)
                + Element("TraceNo", StubTerminal.Stan(trace))
                + Element("Pan", StubTerminal.MaskedCard)
                + "</Response>";
            StubTerminal.Later(() =>
            {
                if (_open)
                {
                    ResponseReceived?.Invoke(this, new ResponseReceivedEventArgs(xml));
                }
            });
        }

        public void ResetService()
        {
            _open = false;
        }

        public void TerminateService()
        {
            _open = false;
        }

        private static string Element(string name, string value)
        {
            return "<" + name + ">" + SecurityElement.Escape(value ?? string.Empty) + "</" + name + ">";
        }
    }
}

namespace Kiccc.Ing.PcPos.Serial
{
    public enum SerialPortStopBit
    {
        One
    }

    public enum SerialPortParity
    {
        None
    }

    public class SerialIngenico : IngenicoBase
    {
        public void InitiateService(string serial, string acceptor, string terminal, string comPort, int baudRate, int dataBits,
            SerialPortStopBit stopBit, SerialPortParity parity, int timeout)
        {
            Initiate(serial, terminal);
        }
    }
}

namespace Kiccc.Ing.PcPos.Tcp
{
    public class TcpIngenico : IngenicoBase
    {
        public void InitiateService(string serial, string acceptor, string terminal, string ip, int port, int timeout)
        {
            Initiate(serial, terminal);
        }
    }
}
