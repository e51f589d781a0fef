using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PlusDotNetDependencies.SecondDisplay;
using Xunit;

namespace PlusDotNetDependencies.Tests
{
    public class SecondDisplayTests
    {
        [Fact]
        public void AnInvoiceReachesTheDisplayAsItsMessages()
        {
            var display = new TcpListener(IPAddress.Loopback, 55545);
            var messages = new BlockingCollection<string>();
            display.Start();
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        using (var client = display.AcceptTcpClient())
                        using (var read = new MemoryStream())
                        {
                            client.GetStream().CopyTo(read);
                            messages.Add(Encoding.UTF8.GetString(read.ToArray()));
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
            try
            {
                var secondDisplay = new ManshourSecondDisplay();
                Assert.True(secondDisplay.Connect("127.0.0.1").IsSuccess);
                secondDisplay.SendItem(7, "نان بربری", 2, "15,000");
                secondDisplay.End("30,000", 0, 2700);
                secondDisplay.StartNewInvoice();

                foreach (var expected in new[] { "start", "ID_7--nm_نان بربری--cn_2--pr_15,000", "end--30,000--0--2700", "start" })
                {
                    Assert.True(messages.TryTake(out var message, TimeSpan.FromSeconds(10)), "no message " + expected);
                    Assert.Equal(expected, message);
                }
            }
            finally
            {
                display.Stop();
            }
        }

        [Fact]
        public void BeforeConnectNothingIsSentAndWithNoDisplayConnectFails()
        {
            var secondDisplay = new ManshourSecondDisplay();
            secondDisplay.StartNewInvoice();
            secondDisplay.SendItem(1, "x", 1, "1");

            var result = secondDisplay.Connect("127.0.0.1");

            Assert.False(result.IsSuccess);
            Assert.False(string.IsNullOrEmpty(result.Message));
        }
    }
}
