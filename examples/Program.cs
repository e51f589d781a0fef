using System;
using System.Collections;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using PlusDotNetDependencies.CallerID;
using PlusDotNetDependencies.DBScale;
using PlusDotNetDependencies.DBScale.Mahak;
using PlusDotNetDependencies.Manshour;
using PlusDotNetDependencies.PersianDate;
using PlusDotNetDependencies.POS;
using PlusDotNetDependencies.POS.General;
using PlusDotNetDependencies.Scales.General;
using PlusDotNetDependencies.SecondDisplay;
using PlusDotNetDependencies.Tools;
using PlusDotNetDependencies.VBHelper;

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
  notifications RELEASEKEY DISPLAYKEY (images go to NotificationImages beside Example.exe)
  tax enqueue|inquiry|bulkenqueue|bulkinquiry JSON
  display IP (sends start, one item and end to the second display on TCP 55545)
  manshour COMPORTNUMBER BAUD AMOUNT [POSTYPEID, default 2] | led logo|money on|off (the Manshour Simin box)
  dbscale-send sadr|mahak SERVER,PORT DB USER PASS ID:TITLE:BARCODE:PRICE... (Mahak over Wifi, 127.0.0.1 = host 1)
  dbscale-invoice sadr|mahak SERVER,PORT DB USER PASS TOTALBARCODE
  dbscale-weight SERVER,PORT DB USER PASS SECONDS (Mahak host 1)
  scale Takin|NewTackin|Sadr|Mahak PORT [WEIGHT] (prints weights and statuses until Enter or 60 s;
        WEIGHT plays the stand-ins' scale: Sadr reads it, Mahak has WEIGHT grams at 127.0.0.1)
  callerid TYPE PORT INDEX [SECONDS] (1 ManshourSimin, 2 TildaHID, 3 TildaRecorder, 4 Segal; events until Enter)
  (DECLINE=51 in the environment has the stand-in terminal or box decline with that code)";

        // The Manshour box stand-in's call that a run uses to have the box decline (stubs/DllTechnoCaller.c).
        [DllImport("DllTechnoCaller.dll")]
        private static extern void StubSetDeclineCode(string code);

        private static int Main(string[] args)
        {
            Stubs.StubTerminal.DeclineCode = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DECLINE")) ? null : Environment.GetEnvironmentVariable("DECLINE");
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
                case "notifications":
                    var answered = new ManualResetEventSlim();
                    var helper = new GeneralVBHelper();
                    helper.GetJson += json => { Console.WriteLine("GetJson: " + json); answered.Set(); };
                    helper.GetError += message => { Console.WriteLine("GetError: " + message); answered.Set(); };
                    helper.GetNotificatoins(args[1], args[2]);
                    return answered.Wait(TimeSpan.FromSeconds(60)) ? 0 : 1;
                case "tax":
                    var tax = new GeneralVBHelper();
                    var calls = new Func<string, string>[] { tax.TaxEnqueue, tax.TaxInquiry, tax.TaxBulkEnqueue, tax.TaxBulkInquiry };
                    Console.WriteLine(calls[Array.IndexOf(new[] { "enqueue", "inquiry", "bulkenqueue", "bulkinquiry" }, args[1])](args[2]));
                    return 0;
                case "display":
                    var display = new ManshourSecondDisplay();
                    var connected = display.Connect(args[1]);
                    Print("Connect", connected);
                    if (!connected.IsSuccess)
                    {
                        return 1;
                    }
                    display.SendItem(1, "نان بربری", 2, "15000");
                    display.End("30000", 0, 2700);
                    Console.WriteLine("sent: start, ID_1--nm_نان بربری--cn_2--pr_15000, end--30000--0--2700");
                    return 0;
                case "manshour":
                    return Manshour(int.Parse(args[1]), int.Parse(args[2]), args[3], args.Length > 4 ? int.Parse(args[4]) : 2);
                case "led":
                    var box = new ManshourPOS();
                    if (args[1] == "logo") box.ReverseLogoLEDState(args[2] == "on"); else box.ReverseMoneyLEDState(args[2] == "on");
                    box.Dispose();
                    Console.WriteLine("SetLed sent: " + args[1] + " " + args[2]);
                    return 0;
                case "dbscale-send":
                case "dbscale-invoice":
                    return DBScale(args[0], (ScaleType)Enum.Parse(typeof(ScaleType), args[1], true), ScaleInfo(args, 2), args.Skip(6).ToArray());
                case "dbscale-weight":
                    using (var mahak = new MahakDBScale())
                    {
                        mahak.WeightChanged += (weight, isStable) => Console.WriteLine($"WeightChanged: weight={weight}, isStable={isStable}");
                        mahak.Connect(ScaleInfo(args, 1));
                        Thread.Sleep(int.Parse(args[5]) * 1000);
                        Console.WriteLine("GetWeight: " + mahak.GetWeight(ScaleInfo(args, 1)));
                    }
                    return 0;
                case "scale":
                    return Scale((ScaleType)Enum.Parse(typeof(ScaleType), args[1], true), args[2], args.ElementAtOrDefault(3));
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
            PumpSerial(pos, "_pos._port"); // Eghtesad Novin's own serial port
            var ok = result.IsSuccess && answered.Wait(TimeSpan.FromSeconds(60));
            pos.Close();
            return ok ? 0 : 1;
        }

        // MT's WinForms Timer polls the box: create it on an STA thread that runs a message loop, as the host does.
        private static int Manshour(int comPortNumber, int baudRate, string amount, int posTypeID)
        {
            StubSetDeclineCode(Stubs.StubTerminal.DeclineCode);
            var answered = false;
            var thread = new Thread(() =>
            {
                var pos = new ManshourPOS();
                pos.POSResponsed += response => { Print("POSResponsed", response); answered = true; };
                var result = pos.ConnectToSerial((POSType)posTypeID, comPortNumber, baudRate, new PaymentData { Amount = amount, Merchant = "", Customer = "", TransactionNO = "1", Date = DateTime.Now.ToString("yyyy/MM/dd") });
                Print("ConnectToSerial", result);
                for (var end = DateTime.Now.AddSeconds(60); result.IsSuccess && !answered && DateTime.Now < end; Thread.Sleep(20))
                {
                    Application.DoEvents();
                }
                pos.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return answered ? 0 : 1;
        }

        private static DBScaleConnectionInfo ScaleInfo(string[] args, int at) => new DBScaleConnectionInfo
        {
            Server = args[at], Database = args[at + 1], UserName = args[at + 2], Password = args[at + 3], ConnectionMethod = ScaleConnectionMethod.Wifi, IP = "127.0.0.1"
        };

        private static int DBScale(string job, ScaleType scaleType, DBScaleConnectionInfo info, string[] rest)
        {
            var scale = new GeneralDBScale();
            scale.SendPartProgressChanged += (sender, arg) => Console.WriteLine($"SendPartProgressChanged: Part={arg.Part.ID}, SentPersent={arg.SentPersent}, Success={arg.Success}");
            if (job == "dbscale-invoice")
            {
                var invoice = scale.GetSalesInvoice(scaleType, rest[0], info);
                Print("GetSalesInvoice", invoice);
                if (invoice.IsSuccess)
                {
                    Print("SalesInvoice", invoice.Result);
                    invoice.Result.Items.ForEach(item => Print("SalesInvoiceItem", item));
                }
                return invoice.IsSuccess ? 0 : 1;
            }
            var parts = rest.Select(part => part.Split(':')).Select(p => new Part { ID = int.Parse(p[0]), Title = p[1], Barcode = p[2], SalesPrice = decimal.Parse(p[3]), IsActive = true });
            var result = scale.SendPatrs(scaleType, parts.ToList(), info);
            Print("SendPatrs", result);
            return result.IsSuccess ? 0 : 1;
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

        // Mono never raises SerialPort.DataReceived: under Mono, raise it as Windows does while bytes
        // wait on the serial port found from owner along a path of fields (none for the classes that have no port).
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
                if (type == 4)
                {
                    PumpSerial(((IDictionary)typeof(GeneralCallerID).GetField("_callerIDs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(callerID))[port], "serialPort");
                }
                var enter = new Thread(() => { if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite); }) { IsBackground = true };
                enter.Start();
                enter.Join(TimeSpan.FromSeconds(seconds));
            }
            stop.Set();
            loop.Join();
            return result.IsSuccess ? 0 : 1;
        }

        private static void Print(string name, object value)
        {
            Console.WriteLine(name + ": " + string.Join(", ", value.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(value))));
        }
    }
}
