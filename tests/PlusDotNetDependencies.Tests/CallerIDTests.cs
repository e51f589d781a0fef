using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using PlusDotNetDependencies.CallerID;
using PlusDotNetDependencies.Tools;
using TildaCIDHID.Public;
using Xunit;

namespace PlusDotNetDependencies.Tests
{
    public class CallerIDTests : IDisposable
    {
        private readonly BlockingCollection<string> _events = new BlockingCollection<string>();
        private readonly GeneralCallerID _callerID = new GeneralCallerID();
        private SerialHarness _harness;

        public CallerIDTests()
        {
            _callerID.Answered += l => _events.Add("Answered " + l);
            _callerID.PickUped += l => _events.Add("PickUped " + l);
            _callerID.HangUped += (l, seconds, number) => _events.Add($"HangUped {l} {seconds} {number}");
            _callerID.DigitDialed += (l, digit) => _events.Add($"DigitDialed {l} {digit}");
            _callerID.NumberDisplaied += (l, number) => _events.Add($"NumberDisplaied {l} {number}");
            _callerID.Ringed += (l, rings) => _events.Add($"Ringed {l} {rings}");
            _callerID.MissedCall += (l, rings) => _events.Add($"MissedCall {l} {rings}");
            _callerID.DeviceStateChanged += (state, device, lines) => _events.Add($"DeviceStateChanged {state} {device} {lines}");
        }

        [DllImport("DllTechnoCaller.dll")]
        private static extern void StubQueueLineEvent(int code, int line, int value, string number);

        public void Dispose()
        {
            UiThread.Run(() => { _callerID.Disconnect(); return true; });
            _harness?.Dispose();
        }

        private ActionResult Connect(CallerIDType type, string port, int index)
        {
            return UiThread.Run(() => _callerID.Connect((int)type, port, index));
        }

        private void Expect(params string[] events)
        {
            foreach (var expected in events)
            {
                Assert.Equal(expected, _events.TryTake(out var e, TimeSpan.FromSeconds(20)) ? e : "nothing");
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (var end = DateTime.Now.AddSeconds(20); !condition() && DateTime.Now < end;)
            {
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void AManshourSiminBoxHandsOnEachLineEventUnderTheCallersIndex()
        {
            var result = Connect(CallerIDType.ManshourSimin, "", 5);
            Assert.True(result.IsSuccess, result.Message);
            StubQueueLineEvent(6, 2, 3, null);
            StubQueueLineEvent(2, 2, 0, "09121234567");
            StubQueueLineEvent(1, 2, 0, null);
            StubQueueLineEvent(5, 2, 7, null);
            StubQueueLineEvent(3, 2, 42, null);
            StubQueueLineEvent(4, 2, 0, null);
            StubQueueLineEvent(8, 2, 4, null);
            StubQueueLineEvent(10, 0, 0, null);
            StubQueueLineEvent(164, 0, 0, "09127654321"); // a number the box kept offline: line 1, as the code reads it
            Expect("Ringed 5-2 3", "NumberDisplaied 5-2 09121234567", "Answered 5-2", "DigitDialed 5-2 7", "HangUped 5-2 42 ",
                "PickUped 5-2", "MissedCall 5-2 4", "DeviceStateChanged Disconnected 1 0", "NumberDisplaied 5-1 09127654321");
        }

        [Theory]
        [InlineData(CallerIDType.TildaHID, "TildaHID")]
        [InlineData(CallerIDType.TildaRecorder, "TildaRecorder")]
        public void ATildaBoxHandsOnEachLineEventUnderTheCallersIndex(CallerIDType type, string device)
        {
            var result = Connect(type, "", 2);
            Assert.True(result.IsSuccess, result.Message);
            TildaBox.Deliver(new CalllogDetail { LineNumber = 3, sUpdateFileds = "Rings", Rings = "2" });
            TildaBox.Deliver(new CalllogDetail { LineNumber = 3, sUpdateFileds = "Number-", Number = "0912" });
            TildaBox.Deliver(new CalllogDetail { LineNumber = 3, sUpdateFileds = "Hookoff" });
            TildaBox.Deliver(new CalllogDetail { LineNumber = 3, sUpdateFileds = "DigitDialNumber", DigitDialNumber = "09" });
            TildaBox.Deliver(new CalllogDetail { LineNumber = 3, sUpdateFileds = "Hookon", Duration = 30, DialNumber = "09" });
            TildaBox.Deliver(new CalllogDetail { LineNumber = 3, sUpdateFileds = "Hookoff NewCall" });
            TildaBox.Deliver(new CalllogDetail { LineNumber = 3, Status = "Missed Call", Rings = "4" });
            UiThread.Run(() => { _callerID.Disconnect(); return true; });
            Expect("Ringed 2-3 2", "NumberDisplaied 2-3 0912", "Answered 2-3", "DigitDialed 2-3 9", "HangUped 2-3 30 09",
                "PickUped 2-3", "MissedCall 2-3 4", $"DeviceStateChanged Disconnected {device} 4");
        }

        [Fact]
        public void ATildaHidBoxConnectedAgainHandsOnEachLineChangeOnce()
        {
            var box = UiThread.Run(() => new CallerID.TildaKish.TildaKishHIDCallerID());
            box.Ringed += (l, rings) => _events.Add($"Ringed {l} {rings}");
            Assert.True(UiThread.Run(() => box.Connect("")).IsSuccess);
            Assert.True(UiThread.Run(() => box.Connect("")).IsSuccess);
            TildaBox.Deliver(new CalllogDetail { LineNumber = 1, sUpdateFileds = "Rings", Rings = "1" });
            Expect("Ringed TildaHID-1 1");
            Assert.False(_events.TryTake(out var more, 500), more);
            UiThread.Run(() => { box.Disconnect(); return true; });
        }

        [Fact]
        public void AnIndexAlreadyConnectedIsRefused()
        {
            Assert.True(Connect(CallerIDType.TildaHID, "", 1).IsSuccess);
            var second = Connect(CallerIDType.TildaRecorder, "", 1);
            Assert.False(second.IsSuccess);
            Assert.Equal("کلید موجود است", second.Message);
        }

        [Fact]
        public void AfterDisconnectTheSameBoxConnectsAgainUnderItsIndexAndHandsOnEachEventOnce()
        {
            Assert.True(Connect(CallerIDType.ManshourSimin, "", 5).IsSuccess);
            UiThread.Run(() => { _callerID.Disconnect(); return true; });
            var again = Connect(CallerIDType.ManshourSimin, "", 5);
            Assert.True(again.IsSuccess, again.Message);
            StubQueueLineEvent(6, 2, 1, null);
            Expect("Ringed 5-2 1");
            Assert.False(_events.TryTake(out var more, 1000), more);
        }

        [Fact]
        public void ASegalConnectedAgainReleasesItsFormerPort()
        {
            _harness = new SerialHarness();
            var segal = new CallerID.GeneralSrial.GeneralSrialCallerID();
            Assert.True(UiThread.Run(() => segal.Connect(_harness.PortName)).IsSuccess);
            var former = (SerialPort)SerialHarness.Find(segal, "serialPort");
            Assert.True(UiThread.Run(() => segal.Connect(_harness.PortName)).IsSuccess);
            Assert.False(former.IsOpen);
            UiThread.Run(() => { segal.Disconnect(); return true; });
        }

        // Segal: our own serial lines on a pty; each line is written once the previous one's event came.
        private object ConnectSegal()
        {
            _harness = new SerialHarness();
            var result = Connect(CallerIDType.Segal, _harness.PortName, 3);
            Assert.True(result.IsSuccess, result.Message);
            return ((IDictionary)SerialHarness.Find(_callerID, "_callerIDs"))[_harness.PortName];
        }

        private void Line(string line, string expected)
        {
            _harness.Write(line + "\r\n");
            Expect(expected);
        }

        [Fact]
        public void ASegalBoxHandsOnACallUnderTheCallersIndex()
        {
            var segal = ConnectSegal();
            _harness.Pump(segal, "serialPort");
            Line("L1R2@", "Ringed 3-1 2");
            Line("L1C09121234567@", "NumberDisplaied 3-1 09121234567");
            Line("L1HF@", "Answered 3-1");
            Line("L1D5@", "DigitDialed 3-1 5");
            Line("L1HND: T12@", "HangUped 3-1 12 ");
        }

        [Fact]
        public void ASegalPickUpWithoutRingIsPickUpAndAnUnansweredRingBecomesAMissedCall()
        {
            var segal = ConnectSegal();
            var port = (SerialPort)SerialHarness.Find(segal, "serialPort");
            _harness.Write("OK\r\n"); // not a device line: read alone (the pump starts once it waits) and ignored
            WaitFor(() => port.BytesToRead == 4);
            _harness.Pump(segal, "serialPort");
            WaitFor(() => port.BytesToRead == 0);
            Line("L1HF@", "PickUped 3-1");
            Line("L1HND:0912 T8@", "HangUped 3-1 8 0912");
            Line("L1R3@", "Ringed 3-1 3");
            Expect("MissedCall 3-1 3");
        }
    }
}
