using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using PlusDotNetDependencies.VBHelper;
using Xunit;

namespace PlusDotNetDependencies.Tests
{
    // Starts stubs/vendor_web_stub.py (the vendor's web services stand-in, an HTTP proxy) on a free port,
    // having Mono trust its certificate for the https calls, as `cert-sync --user` does by hand.
    public sealed class VendorWebFixture : IDisposable
    {
        private readonly Process _stub;

        public VendorWebFixture()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory; // the test assembly's folder (Location is a shadow copy)
            while (!File.Exists(Path.Combine(root, "stubs", "vendor_web_stub.py")))
            {
                root = Path.GetDirectoryName(root);
            }
            Stubs = Path.Combine(root, "stubs");
            Process.Start(new ProcessStartInfo("cert-sync", "--quiet --user vendor_web_stub.crt") { WorkingDirectory = Stubs, UseShellExecute = false }).WaitForExit();
            Port = FreePort();
            _stub = Process.Start(new ProcessStartInfo("python3", $"vendor_web_stub.py {Port}") { WorkingDirectory = Stubs, UseShellExecute = false, RedirectStandardError = true });
            _stub.BeginErrorReadLine();
            for (var waited = Stopwatch.StartNew(); ; Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port)) break;
                }
                catch (SocketException) when (waited.Elapsed < TimeSpan.FromSeconds(20))
                {
                }
            }
        }

        public string Stubs { get; }

        public int Port { get; }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _stub.Kill();
            _stub.WaitForExit(10000);
        }
    }

    public class VBHelperTests : IClassFixture<VendorWebFixture>, IDisposable
    {
        private readonly IWebProxy _proxy = WebRequest.DefaultWebProxy;
        private readonly VendorWebFixture _web;
        private readonly GeneralVBHelper _helper = new GeneralVBHelper();
        private readonly BlockingCollection<string> _json = new BlockingCollection<string>();
        private readonly BlockingCollection<string> _errors = new BlockingCollection<string>();
        private readonly string _images = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NotificationImages");

        public VBHelperTests(VendorWebFixture web)
        {
            _web = web;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + web.Port);
            _helper.GetJson += _json.Add;
            _helper.GetError += _errors.Add;
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = _proxy;
            ServicePointManager.ServerCertificateValidationCallback = null;
        }

        private JArray Notifications(string releaseKey, string displayKey)
        {
            _helper.GetNotificatoins(releaseKey, displayKey);
            Assert.True(_json.TryTake(out var json, TimeSpan.FromSeconds(20)), "no GetJson: " + string.Join(" ", _errors));
            return JArray.Parse(json);
        }

        [Fact]
        public void NotificationsComeWithTheirImageWrittenBesideTheAssembly()
        {
            var kept = JObject.Parse(File.ReadAllText(Path.Combine(_web.Stubs, "notifications.json")))["kept"][0]["notifications"][0];
            var image = Path.Combine(_images, kept["ID"] + ".png");
            File.Delete(image);

            var notification = Assert.Single(Notifications("PlusPOS", "MainForm"));

            Assert.Equal((string)kept["ID"], (string)notification["ID"]);
            Assert.Equal("نسخه جدید", (string)notification["Title"]);
            Assert.Equal("MainForm", (string)notification["PlaceOfDisplayNotification"]["Key"]);
            Assert.Equal(kept["ID"] + ".png", (string)notification["Images"][0]["Image"]);
            Assert.Equal("دریافت", (string)notification["Images"][0]["ButtonText"]);
            Assert.Equal(Convert.FromBase64String((string)kept["Images"][0]["Image"]["ValueBase64"]), File.ReadAllBytes(image));
        }

        [Fact]
        public void AnEmptyImageIsLeftUnwrittenAndAFailingServiceReachesGetError()
        {
            var notification = Assert.Single(Notifications("PlusPOS", "SaleForm"));
            Assert.Equal("", (string)notification["Images"][0]["Image"]);
            Assert.Empty(Directory.GetFiles(_images, notification["ID"] + "*"));

            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + VendorWebFixture.FreePort());
            _helper.GetNotificatoins("PlusPOS", "MainForm");
            Assert.True(_errors.TryTake(out var error, TimeSpan.FromSeconds(20)), "no GetError");
            Assert.StartsWith("Error In Service: Error In Get Notificatoin From Service", error);
            Assert.Empty(_json);
        }

        [Fact]
        public void TaxCallsEnqueueThenInquireTheSameReferenceSingleAndBulk()
        {
            var invoice = new JObject { ["taxid"] = "A11216049440000000001", ["tprice"] = 1250000, ["buyer"] = "علی" };
            var queued = JObject.Parse(_helper.TaxEnqueue(invoice.ToString()));
            var answer = JObject.Parse(_helper.TaxInquiry(new JObject { ["referenceNumber"] = queued["referenceNumber"] }.ToString()));
            Assert.Equal("QUEUED", (string)answer["status"]);
            Assert.True(JToken.DeepEquals(invoice, answer["data"]), answer.ToString());

            var invoices = new JArray(invoice, new JObject { ["taxid"] = "A11216049440000000002", ["tprice"] = 90000 });
            var references = JArray.Parse(_helper.TaxBulkEnqueue(invoices.ToString())).Select(q => new JObject { ["referenceNumber"] = q["referenceNumber"] });
            var answers = JArray.Parse(_helper.TaxBulkInquiry(new JArray(references).ToString()));
            Assert.True(JToken.DeepEquals(invoices, new JArray(answers.Select(a => a["data"]))), answers.ToString());
            Assert.NotEqual((string)queued["referenceNumber"], (string)answers[0]["referenceNumber"]);
        }

        [Fact]
        public void WithTheServersCertificateRefusedNeitherNotificationsNorTaxCallsGoOutInClear()
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => false;
            Assert.Throws<WebException>(() => _helper.TaxEnqueue(new JObject { ["taxid"] = "A11216049440000000003" }.ToString()));
            _helper.GetNotificatoins("PlusPOS", "MainForm");
            Assert.True(_errors.TryTake(out var error, TimeSpan.FromSeconds(20)), "no GetError");
            Assert.Empty(_json);
        }
    }
}
