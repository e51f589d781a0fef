/*
 * Drives a second display over TCP port 55545. Connect stores the display's address and sends
 * "start", SendItem sends one line item, and End sends the totals; each message goes through a
 * fresh connection in SendToServer. A separate listener method can accept messages on the same
 * port and records the value a display reports, which GetIpDis returns.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.SecondDisplay
{
    [ComVisible(true)]
    [Guid("E57B3AED-D610-4AEF-AC73-A71D5934F86D")]
    [ClassInterface(ClassInterfaceType.None)]
    public class ManshourSecondDisplay : IManshourSecondDisplay
    {
        private string _ip;
        public string IpFinal = "";
        private bool _flgRecieve;

        public void SendItem(int id, string name, int count, string price)
        {
            // Fields are joined with "--", so SendItem(3, "Tea", 2, "150") sends
            // "ID_3--nm_Tea--cn_2--pr_150".
            var sendMessage = $"ID_{id}--nm_{name}--cn_{count}--pr_{price}";
            SendToServer(_ip, sendMessage);
        }

        public void End(string totalsum, int service, int tax)
        {
            var sendMessage = $"end--{totalsum}--{service}--{tax}";
            SendToServer(_ip, sendMessage);
        }

        public ActionResult Connect(string ip)
        {
            try
            {
                _ip = ip;
                StartNewInvoice();
                return ActionResult.SuccessResult();
            }
            catch (Exception ex)
            {
                // A connection failure on the initial "start" message is reported as an
                // unsuccessful result carrying the exception message instead of being thrown.
                return ActionResult.UnSuccessResult(ex.Message);
            }
        }

        public void StartNewInvoice()
        {
            SendToServer(_ip, "start");
        }

        private void RunThreadIp()
        {
            try
            {
                // Listens on the third address the host name resolves to; with fewer than three
                // addresses this throws, and the catch below shows the message.
                var server = new TcpListener(IPAddress.Parse(Dns.GetHostByName(Dns.GetHostName()).AddressList[2].ToString()), 55545);
                server.Start();
                // The flag is checked only between clients, so EndListen takes effect after the
                // next accepted connection.
                while (_flgRecieve)
                {
                    var client = server.AcceptTcpClient();
                    var stream = client.GetStream();
                    var getmessage = "";

                    var buffer = new byte[client.ReceiveBufferSize];
                    var byteread = stream.Read(buffer, 0, buffer.Length);
                    // Reads until the client closes its side; each chunk replaces getmessage, so
                    // only the last chunk read is parsed.
                    while (byteread != 0)
                    {
                        getmessage = Encoding.UTF8.GetString(buffer, 0, byteread);
                        buffer = new byte[client.ReceiveBufferSize];
                        byteread = stream.Read(buffer, 0, buffer.Length);
                    }

                    if (!string.IsNullOrEmpty(getmessage))
                    {
                        var split = getmessage.Split("-".ToCharArray());
                        // Expects "IP-show-<value>" with any casing of "show"; splitting on '-'
                        // makes split[2] the reported value.
                        if (split[0].Equals("IP") && split[1].ToLower().Equals("show"))
                        {
                            var res = split[2];
                            IpFinal = res;
                            MessageBox.Show("نمایشگر دوم متصل شد\n" + res);
                        }
                    }
                    stream.Dispose();
                    client.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public string GetIpDis()
        {
            return IpFinal;
        }

        public void EndListen()
        {
            _flgRecieve = false;
        }

        private void SendToServer(string ip, string send)
        {
            // With no address set nothing is sent, so SendItem and End do nothing before Connect.
            if (!string.IsNullOrEmpty(ip))
            {
                using (var client = new TcpClient(ip, 55545))
                {
                    using (var stream = client.GetStream())
                    {
                        var data = Encoding.UTF8.GetBytes(send);
                        stream.Write(data, 0, data.Length);
                        client.Close();
                        stream.Close();
                    }
                }
            }
        }
    }
}
