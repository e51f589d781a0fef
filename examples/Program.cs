using System;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using PlusDotNetDependencies.PersianDate;
using PlusDotNetDependencies.POS;
using PlusDotNetDependencies.POS.General;
using PlusDotNetDependencies.Scales.General;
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
  scale Takin|NewTackin|Sadr|Mahak PORT [WEIGHT] (prints weights and statuses until Enter or 60 s;
        WEIGHT plays the stand-ins' scale: Sadr reads it, Mahak has WEIGHT grams at 127.0.0.1)";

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
                case "scale":
                    return Scale((ScaleType)Enum.Parse(typeof(ScaleType), args[1], true), args[2], args.ElementAtOrDefault(3));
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

        private static int Scale(ScaleType scaleType, string port, string weight)
        {
            var scale = new GeneralScale();
            scale.WeightChanged += (grams, isStable) => Print("WeightChanged", new { weight = grams, isStable });
            scale.StatusChanged += status => Print("StatusChanged", new { status });
            if (scaleType == ScaleType.Mahak && weight != null)
            {
                NewDLL.NewMahakScale.PlaceScale("127.0.0.1", int.Parse(weight)); // before Start: its search runs once
            }
            scale.Start(scaleType, port);
            PumpSerial(scale, scaleType == ScaleType.Takin ? "_scale._scaleManager.listener._serialPort" : "_scale._port");
            if (scaleType == ScaleType.Sadr && weight != null)
            {
                SadrPosScale.PosScaleDevice.DeliverWeight(weight);
            }
            var enter = new ManualResetEventSlim();
            new Thread(() => { if (Console.ReadLine() != null) enter.Set(); }) { IsBackground = true }.Start();
            enter.Wait(TimeSpan.FromSeconds(60));
            scale.Dispose();
            return 0;
        }

        // Mono never raises SerialPort.DataReceived (STUBS.md): under Mono, raise it as Windows does while bytes
        // wait on the serial port found from owner along a path of fields (none for the scales that have no port).
        private static void PumpSerial(object owner, string fieldPath)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
            var raise = typeof(SerialPort).GetMethod("OnDataReceived", flags, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
            var chars = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), flags, null, new object[] { SerialData.Chars }, null);
            new Thread(() =>
            {
                while (Type.GetType("Mono.Runtime") != null)
                {
                    var port = fieldPath.Split('.').Aggregate(owner, (o, name) => { var f = o?.GetType().GetField(name, flags); return f?.GetValue(f.IsStatic ? null : o); }) as SerialPort;
                    try
                    {
                        if (port != null && port.IsOpen && port.BytesToRead > 0) raise.Invoke(port, new[] { chars }); else Thread.Sleep(20);
                    }
                    catch (InvalidOperationException) { } // closed meanwhile
                }
            }) { IsBackground = true }.Start();
        }

        private static void Print(string name, object value)
        {
            Console.WriteLine(name + ": " + string.Join(", ", value.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(value))));
        }
    }
}
