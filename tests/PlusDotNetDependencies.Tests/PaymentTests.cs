using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PlusDotNetDependencies.Manshour;
using PlusDotNetDependencies.POS;
using PlusDotNetDependencies.POS.General;
using PlusDotNetDependencies.Tools;
using Stubs;
using Xunit;

namespace PlusDotNetDependencies.Tests
{
    public class PaymentTests : IDisposable
    {
        private readonly BlockingCollection<POSResponse> _responses = new BlockingCollection<POSResponse>();
        private GeneralPOS _pos;

        // The Manshour box's stand-in calls (stubs/DllTechnoCaller.c).
        [DllImport("DllTechnoCaller.dll")] private static extern void StubSetDeclineCode(string code);
        [DllImport("DllTechnoCaller.dll")] private static extern int StubGetLed(int ledIndex);

        public void Dispose()
        {
            StubTerminal.DeclineCode = null;
            StubSetDeclineCode(null);
        }

        private ActionResult Connect(POSType posType, ConnectionType connectionType, string amount, string port = "8888", string com = "COM3")
        {
            _pos = new GeneralPOS();
            _pos.POSResponsed += _responses.Add;
            var connectionInfo = new ConnectionInfo { Type = connectionType, IPAddress = "127.0.0.1", Port = port, COM = com };
            return _pos.Connect((int)posType, connectionInfo, new PaymentData { Amount = amount, Customer = "Ali", TransactionNO = "15" });
        }

        private POSResponse Pay(POSType posType, ConnectionType connectionType, string amount, string port = "8888", string com = "COM3")
        {
            var result = Connect(posType, connectionType, amount, port, com);
            Assert.True(result.IsSuccess, result.Message);
            return Next();
        }

        private POSResponse Next()
        {
            Assert.True(_responses.TryTake(out var response, TimeSpan.FromSeconds(15)), "no POSResponsed");
            return response;
        }

        [Fact]
        public void AMelliSaleOverLanIsApprovedThenDeclinedWithTheBankCode()
        {
            var approved = Pay(POSType.Melli, ConnectionType.LAN, "125000");
            Assert.True(approved.IsSuccessful);
            Assert.Equal("125000", approved.Amount);
            Assert.Equal("00", approved.ResponseCode);
            Assert.False(string.IsNullOrEmpty(approved.ReferenceNumber));

            StubTerminal.DeclineCode = "51";
            var declined = Pay(POSType.Melli, ConnectionType.LAN, "125000");
            Assert.False(declined.IsSuccessful);
            Assert.Equal("51", declined.ResponseCode);
        }

        // Fanava reports its ErrorCode (0 when the terminal answered) in both cases, as written.
        [Theory]
        [InlineData(POSType.Melli, ConnectionType.Serial, "00", "51")]
        [InlineData(POSType.Saman, ConnectionType.LAN, "00", "51")]
        [InlineData(POSType.Saman, ConnectionType.Serial, "00", "51")]
        [InlineData(POSType.Irankish, ConnectionType.LAN, "00", "51")]
        [InlineData(POSType.Irankish, ConnectionType.Serial, "00", "51")]
        [InlineData(POSType.Pasargad, ConnectionType.LAN, "0", "51")]
        [InlineData(POSType.Pasargad, ConnectionType.Serial, "0", "51")]
        [InlineData(POSType.Fanava, ConnectionType.LAN, "0", "0")]
        [InlineData(POSType.Fanava, ConnectionType.Serial, "0", "0")]
        [InlineData(POSType.Parsian, ConnectionType.LAN, "00", "51")]
        [InlineData(POSType.Parsian, ConnectionType.Serial, "00", "51")]
        [InlineData(POSType.AsanPardakht, ConnectionType.LAN, "0", "51")]
        [InlineData(POSType.AsanPardakht, ConnectionType.Serial, "0", "51")]
        [InlineData(POSType.Saderat, ConnectionType.LAN, "00", "51")]
        [InlineData(POSType.Saderat, ConnectionType.Serial, "00", "51")]
        [InlineData(POSType.OmidPay, ConnectionType.LAN, "00", "51")]
        [InlineData(POSType.OmidPay, ConnectionType.Serial, "0", "51")]
        public void EachSdkKindIsApprovedWithTheAmountSentThenDeclined(POSType posType, ConnectionType connectionType, string approvedCode, string declinedCode)
        {
            var approved = Pay(posType, connectionType, "125000");
            Assert.True(approved.IsSuccessful, approved.Message);
            Assert.Equal(new[] { "125000", approvedCode, StubTerminal.MaskedCard }, new[] { approved.Amount, approved.ResponseCode, approved.CardNumber });

            StubTerminal.DeclineCode = "51";
            var declined = Pay(posType, connectionType, "125000");
            Assert.False(declined.IsSuccessful);
            Assert.Equal(declinedCode, declined.ResponseCode);
        }

        [Fact]
        public void AnAsanPardakhtSaleIsDatedInThePersianCalendarWhateverTheMachinesCulture()
        {
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("th-TH"); // not a Gregorian calendar, as fa-IR's on Windows
            try
            {
                var approved = Pay(POSType.AsanPardakht, ConnectionType.LAN, "125000");
                var today = DateTime.Now;
                var persian = new PersianCalendar();
                Assert.StartsWith($"{persian.GetYear(today)}/{persian.GetMonth(today)}/{persian.GetDayOfMonth(today)} ", approved.DateTime);
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }
        }

        [Fact]
        public void TooShortAmountsAndUnknownKindsAreRefusedAndBehpardakhtHasNoSerialSale()
        {
            foreach (var posType in new[] { POSType.Behpardakht, POSType.Fanava, POSType.AsanPardakht })
            {
                var refused = Connect(posType, ConnectionType.LAN, "500");
                Assert.False(refused.IsSuccess);
                Assert.Contains("مبلغ خرید کالا نامعتبر است", refused.Message);
            }
            Assert.False(Connect(POSType.Behpardakht, ConnectionType.Serial, "125000").IsSuccess);
            Assert.Throws<ArgumentOutOfRangeException>(() => Connect((POSType)99, ConnectionType.LAN, "125000"));
            Assert.Equal(0, _responses.Count);
        }

        [Fact]
        public void BehpardakhtApprovesOnReturnCode100AndDeclinesOnAnyOtherWithTheReasonMessage()
        {
            var approved = PayOverLoopback(POSType.Behpardakht, "{\"ReturnCode\":\"100\",\"ReasonCode\":\"0\",\"PAN\":\"603799******1234\",\"TraceNumber\":\"000123\",\"TerminalNo\":\"00000004\",\"TransactionDate\":\"1400/01/01\",\"TransactionTime\":\"14:30\"}", out var request);
            Assert.Equal("{\"ServiceCode\" :\"1\",\"Amount\":\"125000\"}", request);
            Assert.True(approved.IsSuccessful);
            Assert.Equal(new[] { "100", "603799******1234", "000123", "00000004", "1400/01/01 14:30", "تراکنش با موفقیت انجام شد" },
                new[] { approved.ResponseCode, approved.CardNumber, approved.ReferenceNumber, approved.TerminalId, approved.DateTime, approved.Message });

            var declined = PayOverLoopback(POSType.Behpardakht, "{\"ReturnCode\":\"101\",\"ReasonCode\":\"51\"}", out request);
            Assert.False(declined.IsSuccessful);
            Assert.Equal(new[] { "101", "موجودی حساب کافي نیست" }, new[] { declined.ResponseCode, declined.Message });

            var unreachable = Pay(POSType.Behpardakht, ConnectionType.LAN, "125000", VendorWebFixture.FreePort().ToString());
            Assert.False(unreachable.IsSuccessful);
            Assert.NotEmpty(unreachable.Message);

            Assert.False(PayOverLoopback(POSType.Behpardakht, null, out request).IsSuccessful);
            Assert.Throws<ObjectDisposedException>(() => ((TcpClient)SerialHarness.Find(this, "_pos._pos._client")).Client.Available); // closed after the reset
        }

        [Fact]
        public void EghtesadNovinOverLanSendsAPnaSaleAndMapsTheSwitchAnswer()
        {
            var approved = PayOverLoopback(POSType.Eghtesad, Pna("00000004", "000123", "210321000123", "001", "2", "0", "603799******1234", "20210321143000"), out var request);
            Assert.Equal("@@PNA@@01100061250000003Ali0200000000011", request);
            Assert.True(approved.IsSuccessful);
            Assert.Equal(new[] { "0", "603799******1234", "210321000123", "000123", "00000004", "1400/1/1 14:30" },
                new[] { approved.ResponseCode, approved.CardNumber, approved.ReferenceNumber, approved.TraceNumber, approved.TerminalId, approved.DateTime });

            var declined = PayOverLoopback(POSType.Eghtesad, Pna("00000004", "000124", "210321000124", "001", "2", "51", "", ""), out request);
            Assert.False(declined.IsSuccessful);
            Assert.Equal("51", declined.ResponseCode);

            Assert.False(PayOverLoopback(POSType.Eghtesad, "@@PNA@@garbage", out request).IsSuccessful);
            var dropped = PayOverLoopback(POSType.Eghtesad, null, out request);
            Assert.False(dropped.IsSuccessful);
            Assert.NotEmpty(dropped.Message);

            Assert.False(Connect(POSType.Eghtesad, ConnectionType.LAN, "125000", VendorWebFixture.FreePort().ToString()).IsSuccess);
            Assert.Throws<ObjectDisposedException>(() => ((Socket)SerialHarness.Find(this, "_pos._pos._socket")).Available); // released when the connect fails
        }

        [Fact]
        public void EghtesadNovinOverSerialSendsAPnaSaleAndMapsTheAnswer()
        {
            using (var serial = new SerialHarness())
            {
                serial.Pump(this, "_pos._pos._port");
                var result = Connect(POSType.Eghtesad, ConnectionType.Serial, "125000", com: serial.PortName);
                Assert.True(result.IsSuccess, result.Message);
                Assert.Equal("@@PNA@@01100061250000003Ali0200000000011", Encoding.ASCII.GetString(serial.Read(40, 15000)));
                var answer = Pna("00000004", "000125", "210321000125", "001", "2", "0", "603799******1234", "20210321143000");
                serial.Write(answer.Substring(0, 30)); // the answer comes in two pieces, as a terminal's often does
                Thread.Sleep(500);
                serial.Write(answer.Substring(30));
                var approved = Next();
                Assert.True(approved.IsSuccessful);
                Assert.Equal("210321000125", approved.ReferenceNumber);
            }
        }

        [Fact]
        public void AManshourSaleOverSerialIsApprovedForTheAmountSentAndTheLedCallsReachTheBox()
        {
            var pos = UiThread.Run(() => new ManshourPOS());
            pos.POSResponsed += _responses.Add;
            var paymentData = new PaymentData { Amount = "125000", Merchant = "Plus", Customer = "Ali", TransactionNO = "15", Date = "1400/01/01" };

            Assert.True(pos.ConnectToSerial(POSType.Saman, 3, 115200, paymentData).IsSuccess);
            var approved = Next();
            Assert.True(approved.IsSuccessful);
            Assert.Equal(new[] { "125000", "0" }, new[] { approved.Amount, approved.ResponseCode });
            Assert.DoesNotContain('\0', approved.CardNumber + approved.ReferenceNumber + approved.TraceNumber);

            pos.ReverseLogoLEDState(true);
            pos.ReverseMoneyLEDState(false);
            Assert.Equal(new[] { 0, 1 }, new[] { StubGetLed(2), StubGetLed(1) });
            pos.ReverseLogoLEDState(false);
            pos.ReverseMoneyLEDState(true);
            Assert.Equal(new[] { 1, 0 }, new[] { StubGetLed(2), StubGetLed(1) });

            StubSetDeclineCode("8");
            Assert.True(pos.ConnectToSerial(POSType.Saman, 3, 115200, paymentData).IsSuccess);
            var declined = Next();
            Assert.False(declined.IsSuccessful);
            Assert.Equal(new[] { "8", "موجودی کمتر از سفارش است" }, new[] { declined.ResponseCode, declined.Message });
            StubSetDeclineCode(null);

            UiThread.Run(() => { pos.Dispose(); return true; });
            var next = UiThread.Run(() => new ManshourPOS()); // the host's next wrapper: the box is polled again, for it alone
            next.POSResponsed += _responses.Add;
            Assert.True(UiThread.Run(() => next.ConnectToSerial(POSType.Saman, 3, 115200, paymentData)).IsSuccess);
            Assert.True(Next().IsSuccessful);
            Assert.False(_responses.TryTake(out var twice, 1000), "the disposed wrapper answered too");

            // The caller ID connects to the box before the sale's answer is polled: the answer still comes.
            Assert.True(UiThread.Run(() => { next.ConnectToSerial(POSType.Saman, 3, 115200, paymentData); return MT.Instance.Connect(""); }).IsSuccess);
            Assert.True(Next().IsSuccessful);
            UiThread.Run(() => { next.Dispose(); return true; });
        }

        // Plays a LAN terminal on 127.0.0.1: takes the one request the kind sends and answers it with reply
        // (null: drops the connection with a reset instead).
        private POSResponse PayOverLoopback(POSType posType, string reply, out string request)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var terminal = Task.Run(() =>
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var buffer = new byte[1024];
                        var read = stream.Read(buffer, 0, buffer.Length);
                        if (reply == null)
                        {
                            client.Client.LingerState = new LingerOption(true, 0);
                            client.Client.Close();
                        }
                        else
                        {
                            var answer = Encoding.ASCII.GetBytes(reply);
                            stream.Write(answer, 0, answer.Length);
                        }
                        return Encoding.ASCII.GetString(buffer, 0, read);
                    }
                });
                var response = Pay(posType, ConnectionType.LAN, "125000", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
                Assert.True(terminal.Wait(TimeSpan.FromSeconds(15)));
                request = terminal.Result;
                return response;
            }
            finally
            {
                listener.Stop();
            }
        }

        // An Eghtesad Novin answer frame: @@PNA@@ then each field (terminal, STAN, RRN, batch, type, code, PAN, time) after its two-digit length.
        private static string Pna(params string[] fields)
        {
            return "@@PNA@@" + string.Concat(fields.Select(field => field.Length.ToString("00") + field));
        }
    }
}
