// Stand-in for the Pasargad PC-POS SDK (PcPosClassLibrary), which cannot be had here. Only the members
// that PasargadPOS calls; a sale is answered by the stand-in terminal, not a bank.
using System;
using Stubs;

namespace PcPosClassLibrary
{
    public class RecievedData
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string Amount { get; set; }
        public string CardNumber { get; set; }
        public string Date { get; set; }
        public string ReferenceNumber { get; set; }
        public string TerminalCode { get; set; }
        public string SequenceNumber { get; set; }
    }

    public class DataRecievedArgs : EventArgs
    {
        public DataRecievedArgs(RecievedData data)
        {
            recievedData = data;
        }

        public RecievedData recievedData { get; private set; }
    }

    public class PCPOS
    {
        private bool _open;

        public PCPOS(int port, string ip)
        {
            _open = true;
        }

        public PCPOS(string comPort)
        {
            _open = true;
        }

        public event EventHandler<DataRecievedArgs> DataRecieved;

        // Returns at once; DataRecieved follows on a pool thread unless closed first.
        public void Sale(long amount)
        {
            if (!_open)
            {
                throw new InvalidOperationException("The PC-POS is closed.");
            }
            var trace = StubTerminal.NextTrace();
            var data = new RecievedData
            {
                ErrorCode = StubTerminal.Approved ? 0 : StubTerminal.DeclineNumber,
                ErrorMessage = StubTerminal.Approved ? "Approved" : "Declined",
                Amount = amount.ToString(),
                CardNumber = StubTerminal.MaskedCard,
                Date = StubTerminal.Now("yyyy/MM/dd HH:mm:ss"),
                ReferenceNumber = StubTerminal.Rrn(trace),
                TerminalCode = StubTerminal.TerminalId,
                SequenceNumber = StubTerminal.Stan(trace)
            };
            StubTerminal.Later(() =>
            {
                if (_open)
                {
                    DataRecieved?.Invoke(this, new DataRecievedArgs(data));
                }
            });
        }

        public void Close()
        {
            _open = false;
        }
    }
}
