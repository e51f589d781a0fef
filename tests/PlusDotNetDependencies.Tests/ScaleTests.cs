using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using BriviTia;
using BriviTia.Business;
using PlusDotNetDependencies.Scales.General;
using Xunit;
using static BriviTia.Business.ModBusMessage;

namespace PlusDotNetDependencies.Tests
{
    // GeneralScale with each kind, and BriviTia's LandaroScaleManager. The Takin scale and the NewTackin
    // scale are played on a pty pair; Sadr and Mahak by their stand-ins.
    public class ScaleTests : IDisposable
    {
        private const string TakinPort = "_scale._scaleManager.listener._serialPort";
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        private readonly BlockingCollection<Tuple<double, bool>> _weights = new BlockingCollection<Tuple<double, bool>>();
        private readonly BlockingCollection<string> _statuses = new BlockingCollection<string>();

        public void Dispose()
        {
            NewDLL.NewMahakScale.PlaceScale("127.0.0.1", 0);
        }

        private GeneralScale Start(ScaleType scaleType, string port)
        {
            var scale = new GeneralScale();
            scale.WeightChanged += (weight, isStable) => _weights.Add(Tuple.Create(weight, isStable));
            scale.StatusChanged += _statuses.Add;
            scale.Start(scaleType, port);
            return scale;
        }

        // Takes events until one matches (others, such as the Takin poll's Online/Offline, are passed over).
        private static T Await<T>(BlockingCollection<T> events, Func<T, bool> match)
        {
            var until = DateTime.Now + Timeout;
            T item;
            while (events.TryTake(out item, until - DateTime.Now > TimeSpan.Zero ? until - DateTime.Now : TimeSpan.Zero))
            {
                if (match(item))
                {
                    return item;
                }
            }
            throw new Xunit.Sdk.XunitException("no matching event");
        }

        private static T Next<T>(BlockingCollection<T> events)
        {
            return Await(events, e => true);
        }

        // A frame as the Takin scale and SerialPortListener write it: address 1, function, length, data,
        // then the Crc16 of function, length and data, high byte first.
        private static byte[] Frame(Functions function, string data)
        {
            var body = new[] { (byte)function, (byte)data.Length }.Concat(Encoding.ASCII.GetBytes(data)).ToArray();
            var crc = Crc16.ComputeCrc(body);
            return new byte[] { 1 }.Concat(body).Concat(new[] { (byte)(crc >> 8), (byte)crc }).ToArray();
        }

        private static void Expect(SerialHarness pty, Functions function)
        {
            Assert.Equal(Frame(function, "\0"), pty.Read(6, 20000));
        }

        [Fact]
        public void TakinWeightAndStatusesReachTheHost()
        {
            using (var pty = new SerialHarness())
            {
                var scale = Start(ScaleType.Takin, pty.PortName);
                pty.Pump(scale, TakinPort);
                Expect(pty, Functions.Reset);
                scale.PlusTare();
                Expect(pty, Functions.SetZero);
                scale.SetZero();
                Expect(pty, Functions.SetZero);
                pty.Write(Frame(Functions.SetZero, "0"));
                Await(_statuses, s => s == "SettingZero");
                Expect(pty, Functions.GetWeight);
                pty.Write(Frame(Functions.GetWeight, "1250,83000"));
                Assert.Equal(Tuple.Create(1.25, false), Next(_weights));
                Await(_statuses, s => s == "Online");
                scale.Tare();
                Assert.Equal(1.25, LandaroScaleManager.CurrentManager.CurrentScale.Tare);
                scale.FireEvent("GetWeight");
                Await(_weights, w => w.Item1 == 10 && w.Item2);
                scale.Dispose();
                Assert.False(((SerialPort)SerialHarness.Find(scale, TakinPort)).IsOpen);
            }
        }

        [Fact]
        public void TakinBadFramesAndWeightCodesBecomeStatusesAndSixEqualSamplesAStableWeight()
        {
            using (var pty = new SerialHarness())
            {
                var scale = Start(ScaleType.Takin, pty.PortName);
                pty.Pump(scale, TakinPort);
                Expect(pty, Functions.Reset);
                var bad = Frame(Functions.GetWeight, "1250,83000");
                bad[bad.Length - 1] ^= 0xFF;
                pty.Write(bad);
                Await(_statuses, s => s == "ErrorGeneral");
                foreach (var code in new[] { "-1:UnderWeight", "-2:OverWeight", "-3:AutoZeroWeightExceededLimit", "-4:ErrorGeneral" })
                {
                    pty.Write(Frame(Functions.GetWeight, code.Split(':')[0] + ",0"));
                    Await(_statuses, s => s == code.Split(':')[1]); // after Online, which the listener sets first
                }
                Assert.Empty(_weights);
                for (var sample = 1; sample <= 6; sample++)
                {
                    pty.Write(Frame(Functions.GetWeight, "500,70000"));
                    Assert.Equal(Tuple.Create(0.5, sample == 6), Next(_weights));
                }
                pty.Write(Frame(Functions.GetWeight, "1000")); // no second field: dropped, and the next frame reads whole
                Thread.Sleep(500);
                pty.Write(Frame(Functions.GetWeight, "1500,70000"));
                Assert.Equal(Tuple.Create(1.5, false), Next(_weights));
                pty.Write(Frame((Functions)25, "0")); // a function code the scale does not have
                Await(_statuses, s => s == "ErrorGeneral");
                scale.Dispose();
            }
        }

        [Fact]
        public void NewTackinWeightReachesTheHostAndSetZeroWritesZ()
        {
            using (var pty = new SerialHarness())
            {
                var scale = Start(ScaleType.NewTackin, pty.PortName);
                pty.Pump(scale, "_scale._port");
                pty.Write("\r\nwn0001.255 kg"); // the code takes the last line, drops "wn" and the three unit characters
                Assert.Equal(Tuple.Create(1.255, true), Next(_weights));
                pty.Write("\r\nwn-- kg"); // a payload that is no number, then one too short for a weight and its unit
                Thread.Sleep(500);
                pty.Write("\r\nwn k");
                Thread.Sleep(500);
                pty.Write("\r\nwn0002.500 kg");
                Assert.Equal(Tuple.Create(2.5, true), Next(_weights));
                scale.SetZero();
                Assert.Equal("Z", Encoding.ASCII.GetString(pty.Read(1)));
                scale.Dispose();
                Assert.False(((SerialPort)SerialHarness.Find(scale, "_scale._port")).IsOpen);
            }
        }

        [Fact]
        public void SadrWeightReachesTheHostAndKeysReachTheScale()
        {
            var scale = Start(ScaleType.Sadr, "COM3");
            Assert.Equal("DeviceConnected", Next(_statuses));
            SadrPosScale.PosScaleDevice.DeliverWeight("1.25");
            Assert.Equal(Tuple.Create(1.25, true), Next(_weights));
            scale.SetZero();
            scale.Tare();
            scale.PlusTare();
            Assert.Equal(new[] { "SendCommandConfirmed", "SendCommandConfirmed", "SendCommandConfirmed" }, new[] { Next(_statuses), Next(_statuses), Next(_statuses) });
            SadrPosScale.PosScaleDevice.DeliverWeight("--"); // no number: no weight
            scale.FireEvent("GetWeight");
            Assert.Equal(Tuple.Create(12500.0, true), Next(_weights));
            scale.Dispose();
            SadrPosScale.PosScaleDevice.DeliverWeight("2");
            Assert.Empty(_weights);
        }

        [Fact]
        public void MahakWeightReachesTheHostByItsPoll()
        {
            NewDLL.NewMahakScale.PlaceScale("127.0.0.1", 1250);
            var scale = Start(ScaleType.Mahak, "");
            Assert.Equal("IHaveNotZeroCommand", Next(_statuses));
            Assert.Equal(Tuple.Create(1.25, true), Next(_weights));
            scale.SetZero();
            scale.Tare();
            scale.PlusTare();
            Assert.Equal(new[] { "IHaveNotZeroCommand", "OutOfZeroCommand", "IHaveNotZeroCommand" }, new[] { Next(_statuses), Next(_statuses), Next(_statuses) });
            NewDLL.NewMahakScale.PlaceScale("127.0.0.1", -250); // below the tare
            scale.FireEvent("GetWeight");
            Assert.Equal(Tuple.Create(-0.25, true), Next(_weights));
            scale.Dispose();
        }

        [Fact]
        public void AScaleStartedAgainReleasesItsFormerPort()
        {
            using (var pty = new SerialHarness())
            {
                var scale = Start(ScaleType.NewTackin, pty.PortName);
                var former = (SerialPort)SerialHarness.Find(scale, "_scale._port");
                scale.Start(ScaleType.Takin, pty.PortName);
                Assert.False(former.IsOpen);
                var takin = (Scales.Takin.TakinScale)SerialHarness.Find(scale, "_scale");
                former = (SerialPort)SerialHarness.Find(takin, "_scaleManager.listener._serialPort");
                takin.Start(pty.PortName);
                Assert.False(former.IsOpen);
                scale.Dispose();
            }
        }

        [Fact]
        public void AnUnchangedWeightRaisesNothingForNewTackinSadrAndMahak()
        {
            using (var pty = new SerialHarness())
            {
                var scale = Start(ScaleType.NewTackin, pty.PortName);
                pty.Pump(scale, "_scale._port");
                pty.Write("\r\nwn0001.500 kg");
                Assert.Equal(1.5, Next(_weights).Item1);
                pty.Write("\r\nwn0001.500 kg");
                Assert.False(_weights.TryTake(out _, 500));
                pty.Write("\r\nwn0002.000 kg");
                Assert.Equal(2.0, Next(_weights).Item1);
                scale.Dispose();
            }

            var sadr = Start(ScaleType.Sadr, "COM3");
            foreach (var weight in new[] { "1.5", "1.5", "2" })
            {
                SadrPosScale.PosScaleDevice.DeliverWeight(weight);
            }
            Assert.Equal(new[] { 1.5, 2.0 }, new[] { Next(_weights).Item1, Next(_weights).Item1 });
            Assert.Empty(_weights);
            sadr.Dispose();

            NewDLL.NewMahakScale.PlaceScale("127.0.0.1", 1500);
            var mahak = Start(ScaleType.Mahak, "");
            Tuple<double, bool> first = null;
            for (var i = 0; i < 100 && !_weights.TryTake(out first, 200); i++)
            {
                mahak.FireEvent("GetWeight"); // the host's call for a weight now; the search finds the scale just after Start
            }
            Assert.Equal(1.5, first?.Item1);
            mahak.FireEvent("GetWeight");
            Assert.False(_weights.TryTake(out _, 500));
            NewDLL.NewMahakScale.PlaceScale("127.0.0.1", 2000);
            mahak.FireEvent("GetWeight");
            Assert.Equal(2.0, Next(_weights).Item1);
            mahak.Dispose();
        }

        [Fact]
        public void LandaroScaleManagerCallsReachThePortAndTheScale()
        {
            using (var pty = new SerialHarness())
            {
                var manager = new LandaroScaleManager(pty.PortName);
                var changes = new BlockingCollection<string>();
                manager.CurrentScale.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
                pty.Pump(manager, "listener._serialPort");
                Expect(pty, Functions.Reset);
                manager.GetWeight();
                Expect(pty, Functions.GetWeight);
                pty.Write(Frame(Functions.GetWeight, "1250,83000"));
                Await(changes, n => n == "Weight");
                Assert.Equal(1.25, manager.CurrentScale.Weight);
                manager.SetZero();
                Expect(pty, Functions.SetZero);
                pty.Write(Frame(Functions.SetZero, "0"));
                Await(changes, n => n == "Status");
                Assert.Equal(Scale.ScaleStatus.SettingZero, manager.CurrentScale.Status);
                Expect(pty, Functions.GetWeight);
                manager.Reset();
                Expect(pty, Functions.Reset);
                manager.Calibrate();
                Expect(pty, Functions.CalibrationStart);
                Assert.Equal(SerialPort.GetPortNames(), LandaroScaleManager.GetSeialPorts());
                manager.CloseListner();
                Assert.False(((SerialPort)SerialHarness.Find(manager, "listener._serialPort")).IsOpen);
            }
        }

        [Fact]
        public void TareTakesAHeavierWeightOnlyAndClearTareDropsIt()
        {
            var manager = new LandaroScaleManager(Path.Combine(Path.GetTempPath(), "no-such-port"));
            Assert.Equal(Scale.ScaleStatus.ConnectionFailed, manager.CurrentScale.Status);
            var changes = new List<string>();
            manager.CurrentScale.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
            manager.CurrentScale.Weight = 1.25;
            Assert.Equal(new[] { "Status", "Weight" }, changes); // a reading brings the scale back Online
            manager.ApplyTare();
            Assert.Equal(1.25, manager.CurrentScale.Tare);
            manager.CurrentScale.Weight = 1.0;
            Assert.False(manager.CurrentScale.CanAddItem); // below the tare
            manager.ApplyTare();
            Assert.Equal(1.25, manager.CurrentScale.Tare);
            manager.CurrentScale.Weight = 2.0;
            Assert.True(manager.CurrentScale.CanAddItem); // a heavier reading, past the precision
            Assert.Equal(0.75, manager.CurrentScale.DisplayWeight);
            changes.Clear();
            manager.ClearTare();
            Assert.Equal(0, manager.CurrentScale.Tare);
            Assert.Equal("Weight", changes.Single());
            Assert.Equal(2.0, manager.CurrentScale.Weight); // the load stays on the scale
            Assert.True(manager.CurrentScale.ApplyTare(0.5));
            Assert.Equal(0.5, manager.CurrentScale.Tare); // a tare given by hand, with a load on the scale
        }

        [Fact]
        public void StabilityReadWhileReadingsArriveMeetsNoHalfWrittenSamples()
        {
            var scale = new Scale(6, 15, 0.005, 30, 0.01);
            var readings = new Thread(() => { for (var i = 0; i < 200000; i++) scale.Weight = i % 2; });
            readings.Start();
            while (readings.IsAlive)
            {
                Assert.False(scale.WeightIsStable);
            }
        }

        [Fact]
        public void ModBusWeightReadsTheSameUnderThePersianCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fa-IR");
            try
            {
                Assert.Equal(1250.5, new ModBusMessage(Frame(Functions.GetWeight, "1250.5,83000")).Weight);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
