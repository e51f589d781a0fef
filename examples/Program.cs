using System;
using System.Collections;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using PlusDotNetDependencies.CallerID;
using PlusDotNetDependencies.PersianDate;
using PlusDotNetDependencies.POS;
using PlusDotNetDependencies.POS.General;
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.Example
{
    // Plays the host program's part (the VB6 point-of-sale application): creates the library's COM classes,
    // runs one job with the inputs given on the command line and prints what comes back, events included.
    internal static class Program
    {
        private const string Usage = @"usage: mono Example.exe JOB ARGS
  encrypt TEXT KEY8 | decrypt TEXT KEY8
  date yyyy/MM/dd (Gregorian, to Persian and back)
  pay POSTYPEID lan IP:PORT AMOUNT | pay POSTYPEID serial COMPORT AMOUNT
  callerid TYPE PORT INDEX [SECONDS] (1 ManshourSimin, 2 TildaHID, 3 TildaRecorder, 4 Segal; events until Enter)";

        private static int Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "encrypt":
                    Console.WriteLine(new EncryptionTool().EncryptString(args[1], args[2]));
                    return 0;
                case "decrypt":
                    Console.WriteLine(new EncryptionTool().DecryptString(args[1], args[2]));
                    return 0;
                case "date":
                    var converter = new PersianDateConverter();
                    var persian = converter.GetPersianDateStringCombined(args[1], "yyyy/MM/dd");
                    Console.WriteLine(persian + " = " + converter.GetGeorgianDateStringCombined(persian));
                    return 0;
                case "pay":
                    return Pay(int.Parse(args[1]), args[2], args[3], args[4]);
                case "callerid":
                    return CallerID(int.Parse(args[1]), args[2], int.Parse(args[3]), args.Length > 4 ? int.Parse(args[4]) : 60);
                default:
                    Console.WriteLine(Usage);
                    return 2;
            }
        }

        private static int Pay(int posTypeID, string connection, string address, string amount)
        {
            var answered = new ManualResetEventSlim();
            var pos = new GeneralPOS();
            pos.POSResponsed += response => { Print("POSResponsed", response); answered.Set(); };
            var connectionInfo = new ConnectionInfo { Type = connection == "lan" ? ConnectionType.LAN : ConnectionType.Serial, COM = address };
            if (connectionInfo.Type == ConnectionType.LAN)
            {
                connectionInfo.IPAddress = address.Split(':')[0];
                connectionInfo.Port = address.Split(':')[1];
            }
            var result = pos.Connect(posTypeID, connectionInfo, new PaymentData { Amount = amount, Customer = "", TransactionNO = "1", Date = DateTime.Now.ToString("yyyy/MM/dd") });
            Print("Connect", result);
            var ok = result.IsSuccess && answered.Wait(TimeSpan.FromSeconds(60));
            pos.Close();
            return ok ? 0 : 1;
        }

        [DllImport("DllTechnoCaller.dll")]
        private static extern void StubQueueLineEvent(int code, int line, int value, string number);

        // Connects on an STA thread running the message loop (the boxes' timers and the Tilda form need one), as the
        // host does, and prints the events until Enter or the timeout. The stand-in boxes (1-3) are played one call on
        // line 1, as a person at the phone would; a Segal box (4) is the device at the other end of PORT.
        private static int CallerID(int type, string port, int index, int seconds)
        {
            var callerID = new GeneralCallerID();
            callerID.DeviceStateChanged += (state, device, lines) => Print("DeviceStateChanged", new { state, device, lines });
            callerID.Ringed += (line, rings) => Print("Ringed", new { line, rings });
            callerID.NumberDisplaied += (line, number) => Print("NumberDisplaied", new { line, number });
            callerID.Answered += line => Print("Answered", new { line });
            callerID.PickUped += line => Print("PickUped", new { line });
            callerID.DigitDialed += (line, digit) => Print("DigitDialed", new { line, digit });
            callerID.HangUped += (line, duration, dialedNumber) => Print("HangUped", new { line, duration, dialedNumber });
            callerID.MissedCall += (line, rings) => Print("MissedCall", new { line, rings });
            ActionResult result = null;
            var connected = new ManualResetEventSlim();
            var stop = new ManualResetEventSlim();
            var loop = new Thread(() =>
            {
                result = callerID.Connect(type, port, index);
                connected.Set();
                while (!stop.IsSet)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                callerID.Disconnect();
            });
            loop.SetApartmentState(ApartmentState.STA);
            loop.Start();
            connected.Wait();
            Print("Connect", result);
            if (result.IsSuccess)
            {
                if (type == 1)
                {
                    StubQueueLineEvent(6, 1, 1, null);
                    StubQueueLineEvent(2, 1, 0, "09121234567");
                    StubQueueLineEvent(1, 1, 0, null);
                    StubQueueLineEvent(3, 1, 15, null);
                }
                if (type == 2 || type == 3)
                {
                    TildaCIDHID.Public.TildaBox.Deliver(new TildaCIDHID.Public.CalllogDetail { LineNumber = 1, sUpdateFileds = "Rings", Rings = "1" });
                    TildaCIDHID.Public.TildaBox.Deliver(new TildaCIDHID.Public.CalllogDetail { LineNumber = 1, sUpdateFileds = "Number-", Number = "09121234567" });
                    TildaCIDHID.Public.TildaBox.Deliver(new TildaCIDHID.Public.CalllogDetail { LineNumber = 1, sUpdateFileds = "Hookoff" });
                    TildaCIDHID.Public.TildaBox.Deliver(new TildaCIDHID.Public.CalllogDetail { LineNumber = 1, sUpdateFileds = "Hookon", Duration = 15 });
                }
                if (type == 4 && Type.GetType("Mono.Runtime") != null)
                {
                    PumpUnderMono(callerID, port);
                }
                var enter = new Thread(() => { if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite); }) { IsBackground = true };
                enter.Start();
                enter.Join(TimeSpan.FromSeconds(seconds));
            }
            stop.Set();
            loop.Join();
            return result.IsSuccess ? 0 : 1;
        }

        // Mono never raises SerialPort.DataReceived: raise it (its internal OnDataReceived) while bytes wait, as Windows does.
        private static void PumpUnderMono(GeneralCallerID callerID, string port)
        {
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
            var segal = ((IDictionary)typeof(GeneralCallerID).GetField("_callerIDs", hidden).GetValue(callerID))[port];
            var serialPort = (SerialPort)segal.GetType().GetField("serialPort", hidden).GetValue(segal);
            var onDataReceived = typeof(SerialPort).GetMethod("OnDataReceived", hidden, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
            var chars = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), hidden, null, new object[] { SerialData.Chars }, null);
            new Thread(() =>
            {
                try
                {
                    while (serialPort.IsOpen)
                    {
                        if (serialPort.BytesToRead > 0)
                        {
                            onDataReceived.Invoke(serialPort, new[] { chars });
                        }
                        Thread.Sleep(20);
                    }
                }
                catch (InvalidOperationException)
                {
                    // closed by Disconnect
                }
            }) { IsBackground = true }.Start();
        }

        private static void Print(string name, object value)
        {
            Console.WriteLine(name + ": " + string.Join(", ", value.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(value))));
        }
    }
}
