using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PlusDotNetDependencies.DBScale;
using PlusDotNetDependencies.DBScale.Mahak;
using PlusDotNetDependencies.Scales.General;
using Xunit;

namespace PlusDotNetDependencies.Tests
{
    // The label scales' SQL Server databases, played by stubs/sqlserver_stub.py.
    // Each test works in a database of its own (the stand-in makes one per name).
    public class DBScaleTests : IClassFixture<SqlServerFixture>
    {
        private const string NoInvoice = "فاکتوری با این بارکد یافت نشد";
        private const string MahakBarcode = "14020815" + "0012" + "03" + "00" + "00" + "00000000";
        private readonly SqlServerFixture _server;
        private readonly DBScaleConnectionInfo _info;
        private readonly GeneralDBScale _scale = new GeneralDBScale();
        private readonly List<SendPartProgressChangedEventArgs> _progress = new List<SendPartProgressChangedEventArgs>();

        public DBScaleTests(SqlServerFixture server)
        {
            _server = server;
            _info = server.Info("Scale" + Guid.NewGuid().ToString("N"));
            _scale.SendPartProgressChanged += (sender, arg) => { Assert.Same(_scale, sender); _progress.Add(arg); };
        }

        private static Part Part(int id, string title, decimal price, bool numeral) =>
            new Part { ID = id, Title = title, Barcode = "62" + id, SalesPrice = price, BuyPrice = price - 1000, IsNumeral = numeral, IsActive = true, Discount = 5 };

        [Fact]
        public void SadrSendUpdatesKnownPartsAndInsertsNewOnesThenDeleteSetsTheirDeleteFlag()
        {
            _server.Execute(_info, "INSERT INTO SADR_Item (PluNo, PluName, UnitPrice, DeleteFlag) VALUES (1, 'old', 10, 0)");

            var result = _scale.SendPatrs(ScaleType.Sadr, new[] { Part(1, "سیب\u200F", 15000, false), Part(2, "Milk", 32000.5m, true) }, _info);
            _scale.DeletePatrs(ScaleType.Sadr, new[] { Part(2, "Milk", 32000.5m, true) }, _info);

            Assert.True(result.IsSuccess, result.Message);
            Assert.Equal(new[] { "1|1|15000.00|14000.00|621|سیب|False", "2|2|32000.50|31000.50|622|Milk|True" },
                _server.Rows(_info, "SELECT PluNo, PluUnit, UnitPrice, PluCost, IndexBarcode, PluName, DeleteFlag FROM SADR_Item ORDER BY rowid"));
            Assert.Equal(new[] { "1:100:True", "2:100:True", "2:100:True" }, _progress.Select(p => p.Part.ID + ":" + p.SentPersent + ":" + p.Success));
        }

        [Fact]
        public void MahakSendStoresEachPartForTheHostOfItsIpOrSerialPort()
        {
            Assert.True(_scale.SendPatrs(ScaleType.Mahak, new[] { Part(7, "Cheese", 48000, false), Part(8, "Egg", 2500, true) }, _info).IsSuccess);
            _info.ConnectionMethod = ScaleConnectionMethod.Serial;
            Assert.True(_scale.SendPatrs(ScaleType.Mahak, new[] { Part(7, "Cheese", 49000, false) }, _info).IsSuccess);

            Assert.Equal(new[] { "1|7|Cheese|48000.00|627|True|5.00|True", "1|8|Egg|2500.00|628|True|5.00|False", "5|7|Cheese|49000.00|627|True|5.00|True" },
                _server.Rows(_info, "SELECT HostId, kMemoryNumber, kName, kPrice, kBarcode, kIsActive, kDiscount, kVazni FROM mKala ORDER BY ID"));
            Assert.Equal(new[] { "7:50", "8:100", "7:100" }, _progress.Select(p => p.Part.ID + ":" + p.SentPersent));
        }

        [Fact]
        public void SalesInvoiceIsReadWithItsItemsFromSadrAndMahak()
        {
            _server.Execute(_info, "INSERT INTO SADR_Item (PluNo, IndexBarcode, PluUnit) VALUES (1, '621', 1), (2, '622', 2)");
            _server.Execute(_info, "INSERT INTO SADR_Total VALUES (40, 'S-0001', 17, '2024-03-05 10:20:30')");
            _server.Execute(_info, "INSERT INTO SADR_Detail VALUES (40, 1, 1, 0, 1.25, 15000), (40, 2, 2, 3, 0, 32000), (41, 1, 1, 0, 9, 1)");
            _server.Execute(_info, "INSERT INTO mKala (ID, HostId, kMemoryNumber, kBarcode) VALUES (9, 1, 7, '627'), (10, 1, 8, NULL)");
            _server.Execute(_info, "INSERT INTO mSale VALUES (14020815, 3, 12, '2024-03-06 08:00:00', 9, 1, 1250, 0, 48000, 0), " +
                "(14020815, 3, 12, '2024-03-06 08:00:00', 10, 2, 0, 4, 2500, 1), (14020815, 4, 12, '2024-03-06 09:00:00', 9, 1, 5, 0, 1, 0)");

            var sadr = _scale.GetSalesInvoice(ScaleType.Sadr, "S-0001", _info);
            var mahak = _scale.GetSalesInvoice(ScaleType.Mahak, MahakBarcode, _info);

            Assert.True(sadr.IsSuccess, sadr.Message);
            Assert.Equal("17 2024-03-05 10:20:30 S-0001", $"{sadr.Result.No} {sadr.Result.DateTime:yyyy-MM-dd HH:mm:ss} {sadr.Result.TotalBarcode}");
            Assert.Equal(new[] { "1 621 1 1.25 15000", "2 622 2 3 32000" }, sadr.Result.Items.Select(Item));
            Assert.True(mahak.IsSuccess, mahak.Message);
            Assert.Equal("12 2024-03-06 08:00:00 " + MahakBarcode, $"{mahak.Result.No} {mahak.Result.DateTime:yyyy-MM-dd HH:mm:ss} {mahak.Result.TotalBarcode}");
            Assert.Equal(new[] { "1 627 7 1.25 48000", "2  8 4 2500" }, mahak.Result.Items.Select(Item));
        }

        private static string Item(SalesInvoiceItem item) =>
            string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4:0.##}", item.OrderNo, item.Barcode, item.PartID, item.Amount, item.UnitPrice);

        [Fact]
        public void MahakDBScaleRaisesWeightChangedFromSpGetActionsAndGetWeightReadsIt()
        {
            var weights = new BlockingCollection<double>();
            _server.Execute(_info, "INSERT INTO mAction VALUES (1, 1, 1250), (2, 1, 700)");
            using (var scale = new MahakDBScale())
            {
                scale.WeightChanged += (weight, isStable) => weights.Add(weight);
                scale.Connect(_info);
                Assert.True(weights.TryTake(out var first, TimeSpan.FromSeconds(20)), "no WeightChanged");
                Assert.Equal(1.25, first);
                _server.Execute(_info, "UPDATE mAction SET Result = 2500 WHERE HostId = 1");
                Assert.True(weights.TryTake(out var second, TimeSpan.FromSeconds(20)), "no WeightChanged after the change");
                Assert.Equal(2.5, second);
                Assert.Equal(2.5, scale.GetWeight(_info));

                var unset = _server.Info(_info.Database);
                unset.ConnectionMethod = ScaleConnectionMethod.None;
                Assert.ThrowsAny<Exception>(() => scale.GetWeight(unset)); // the host's read fails, and the polling goes on
                _server.Execute(_info, "UPDATE mAction SET Result = 3000 WHERE HostId = 1");
                Assert.True(weights.TryTake(out var third, TimeSpan.FromSeconds(20)), "no WeightChanged after a failed read");
                Assert.Equal(3.0, third);
                var former = (System.Timers.Timer)SerialHarness.Find(scale, "Timer");
                scale.Connect(_info);
                Assert.False(former.Enabled); // connected again: one poll, not two
            }

            var refused = _server.Info(_info.Database);
            refused.Password = "wrong";
            using (var scale = new MahakDBScale())
            {
                scale.WeightChanged += (weight, isStable) => weights.Add(weight);
                scale.Connect(refused);
                Assert.ThrowsAny<SqlException>(() => scale.GetWeight(refused));
                Assert.False(weights.TryTake(out var none, 2000), "WeightChanged " + none); // no reading, no weight
            }
        }

        [Fact]
        public void InvoiceBranches_NoInvoiceForTheBarcodeAndAMahakBarcodeNot26Long()
        {
            Assert.Equal(NoInvoice, _scale.GetSalesInvoice(ScaleType.Sadr, "S-9999", _info).Message);
            Assert.Equal(NoInvoice, _scale.GetSalesInvoice(ScaleType.Mahak, MahakBarcode, _info).Message);
            var shortCode = _scale.GetSalesInvoice(ScaleType.Mahak, MahakBarcode.Substring(1), _info);
            Assert.False(shortCode.IsSuccess);
            Assert.Equal("کد غلط است.", shortCode.Message);
        }

        [Fact]
        public void SendBranches_RefusedLoginConnectionSettingsAndWhatIsNotServed()
        {
            var parts = new[] { Part(1, "Apple", 1000, false) };
            var wrongPassword = _server.Info(_info.Database);
            wrongPassword.Password = "wrong";
            Assert.False(new DBScaleBase().TestConnection(wrongPassword));
            Assert.Equal("مشکل در ارتباط با پایگاه داده ترازو. لطفا تنظیمات اتصال را بررسی کنید.", _scale.SendPatrs(ScaleType.Sadr, parts, wrongPassword).Message);
            Assert.Equal("مشکل در ارتباط با پایگاه داده ترازو. لطفا تنظیمات اتصال را بررسی کنید.", _scale.SendPatrs(ScaleType.Mahak, parts, wrongPassword).Message);

            _info.ConnectionMethod = ScaleConnectionMethod.None;
            Assert.Equal("نوع ارتباط با ترازو مشخص نشده است.", _scale.SendPatrs(ScaleType.Mahak, parts, _info).Message);
            _info.ConnectionMethod = ScaleConnectionMethod.Wifi;
            _info.IP = "127.0.0.256";
            Assert.Equal("تنظیمات ترازو روی وایفای است و آیپی به درستی وارد نشده است.", _scale.SendPatrs(ScaleType.Mahak, parts, _info).Message);
            _info.ConnectionMethod = ScaleConnectionMethod.Serial;
            _info.SerialPort = 0;
            Assert.Equal("سریال ترازو به درستی وارد نشده است.", _scale.SendPatrs(ScaleType.Mahak, parts, _info).Message);
            Assert.Empty(_server.Rows(_info, "SELECT * FROM mKala"));
            Assert.Empty(_progress);

            Assert.Throws<NotSupportedException>(() => _scale.DeletePatrs(ScaleType.Mahak, parts, _info));
            Assert.Throws<ArgumentException>(() => _scale.SendPatrs(ScaleType.Takin, parts, _info));
        }
    }

    // Starts the SQL Server stand-in (stubs/sqlserver_stub.py) on a free port, with one login, for the test class.
    public sealed class SqlServerFixture : IDisposable
    {
        private readonly Process _server;
        private readonly int _port;

        public SqlServerFixture()
        {
            var root = Path.GetDirectoryName(new Uri(typeof(SqlServerFixture).Assembly.CodeBase).LocalPath); // not Location: xunit may shadow-copy
            while (!File.Exists(Path.Combine(root, "PlusDotNetDependencies.slnx")))
            {
                root = Path.GetDirectoryName(root);
            }
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            _port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root, "stubs", "sqlserver_stub.py")}\" {_port} sa:Scale123") { UseShellExecute = false });
            for (var deadline = DateTime.Now.AddSeconds(20); ; Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", _port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (DateTime.Now < deadline && !_server.HasExited)
                {
                }
            }
        }

        public DBScaleConnectionInfo Info(string database) => new DBScaleConnectionInfo
        {
            Server = "127.0.0.1," + _port, Database = database, UserName = "sa", Password = "Scale123",
            ConnectionMethod = ScaleConnectionMethod.Wifi, IP = "127.0.0.1", SerialPort = 5
        };

        private static SqlConnection Open(DBScaleConnectionInfo info)
        {
            var connection = new SqlConnection(new SqlConnectionStringBuilder { DataSource = info.Server, InitialCatalog = info.Database, UserID = info.UserName, Password = info.Password }.ConnectionString);
            connection.Open();
            return connection;
        }

        public void Execute(DBScaleConnectionInfo info, string sql)
        {
            using (var connection = Open(info))
            {
                new SqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        // The rows of a query, each as its values joined by '|'.
        public string[] Rows(DBScaleConnectionInfo info, string sql)
        {
            var rows = new List<string>();
            using (var connection = Open(info))
            using (var reader = new SqlCommand(sql, connection).ExecuteReader())
            {
                while (reader.Read())
                {
                    rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader[i], CultureInfo.InvariantCulture))));
                }
            }
            return rows.ToArray();
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            _server.Kill();
            _server.WaitForExit();
        }
    }
}
