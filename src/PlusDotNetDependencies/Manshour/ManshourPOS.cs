/*
 * Drives a serial payment terminal and a caller-ID device through one native DLL, and turns polled
 * device codes into .NET events. ManshourPOS is a COM-visible wrapper that forwards every call to
 * the single shared MT instance and re-raises its POS responses. MT starts a 200 ms WinForms timer
 * on first use; each tick asks the DLL for a pending answer code and reads the matching details.
 * Codes 1–10 and 164 raise caller-ID events, and code 21 raises PosResponsed with the transaction
 * result. A sale is started by ConnectToSerial, and its outcome arrives later through a timer
 * tick, not through the call's return value.
 */
using PlusDotNetDependencies.POS;
using PlusDotNetDependencies.POS.General;
using PlusDotNetDependencies.Tools;
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using PlusDotNetDependencies.CallerID;

namespace PlusDotNetDependencies.Manshour
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("943CFE58-927C-41A3-AC74-371EFDCCB1E8")]

    [ComSourceInterfaces(typeof(IGeneralPOSEvent))]

    public class ManshourPOS : POS.ManshourSimin.IManshourPOS
    {
        public event POSResponseHandler POSResponsed;
        /// <summary>
        /// Touching MT.Instance here creates the shared instance on first use, which starts
        /// polling. Each wrapper adds its own handler, so several wrappers all receive every
        /// response.
        /// </summary>
        public ManshourPOS()
        {
            MT.Instance.PosResponsed += Instance_PosResponsed;
        }

        private void Instance_PosResponsed(POSResponse response)
        {
            POSResponsed?.Invoke(response);
        }

        /// <summary>
        /// Reorders the arguments for MT, which takes the baud rate last.
        /// </summary>
        public ActionResult ConnectToSerial(POSType posType, int comPortNumber, int baudRate, PaymentData paymentData)
        {
            return MT.Instance.ConnectToSerial(posType, comPortNumber, paymentData, baudRate);
        }

        public void ReverseLogoLEDState(bool on)
        {
            MT.Instance.ReverseLogoLEDState(on);
        }

        public void ReverseMoneyLEDState(bool on)
        {
            MT.Instance.ReverseMoneyLEDState(on);
        }

        /// <summary>
        /// Unsubscribes this wrapper and disables the shared timer. Other wrappers stay subscribed
        /// but get no ticks until a later ConnectToSerial or Connect calls _timer.Start again.
        /// </summary>
        public void Dispose()
        {
            MT.Instance.PosResponsed -= Instance_PosResponsed;
            MT.Instance.Dispose();
        }
    }

    public class MT : ICallerID
    {
        /// <summary>
        /// A System.Windows.Forms.Timer raises Tick through the owning thread's message loop, so
        /// polling needs that thread to keep pumping messages.
        /// </summary>
        private readonly Timer _timer;
        /// <summary>
        /// Every DllImport below binds to this library name with the stdcall convention.
        /// </summary>
        const string Path = "DllTechnoCaller.dll";
        private static MT _instance;
        [DllImport(Path, CallingConvention = CallingConvention.StdCall)]
        public static extern void ChangeProtocolString(ref int data);
        [DllImport(Path, CallingConvention = CallingConvention.StdCall)]
        public static extern void SetLed(int deviceIndex, int lenIndex, int typeOfLedLong);
        [DllImport(Path, CallingConvention = CallingConvention.StdCall)]
        public static extern int SendNumberToPosDevice(int deviceIndex, int portPos, int typeOfPosDevice,
            string storeName, string titleDate, string titleFactNo, string titleCustomer, string valueDate,
            string valueFactNo, string valueCustomer, string amount, int baudRate);


        /// <summary>
        /// Returns the next pending event code, or 0 when none is waiting. The byte[] parameters
        /// here and below are caller-allocated buffers that the DLL fills with NUL-terminated ANSI
        /// text.
        /// </summary>
        [DllImport(Path, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern short GetNewAnswer(byte[] data);

        [DllImport(Path, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void GetAnswer(ref short deviceIndex, ref short lineIndex);

        [DllImport(Path, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void GetCallerID(ref short deviceIndex, ref short lineIndex, byte[] callerIDNumber);

        [DllImport(Path, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void GetHockOn(ref short deviceIndex, ref short lineIndex, ref short timeSec1);

        [DllImport(Path, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void GetMissedCall(ref short deviceIndex, ref short lineIndex, ref short ring);

        [DllImport(Path, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void GetHockOff(ref short deviceIndex, ref short lineIndex);

        [DllImport(Path, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void GetDialNumber(ref short deviceIndex, ref short lineIndex, ref short dial);

        [DllImport(Path, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void GetRing(ref short deviceIndex, ref short lineIndex, ref short ring);

        [DllImport(Path, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void GetLineDisconnect(ref short deviceIndex, ref short lineIndex);

        [DllImport(Path, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void GetDeviceConnect(ref short deviceIndex, ref short serialDevice, ref short lineCountOfDevice);

        [DllImport(Path, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void GetOffline(ref short deviceIndex, byte[] typeOfCallerId, byte[] callerIDNumber);

        [DllImport(Path, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void GetDeviceDisConnect(ref short deviceIndex);

        [DllImport(Path, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void GetTransactionPOS(
             byte[] port,
             byte[] posResponseCode,
             byte[] posSn,
             byte[] posAmount,
             byte[] posCardNumber,
             byte[] posTraceNumber,
             byte[] posRefNumber);

        [DllImport(Path, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void GetListDevice();
        [DllImport(Path, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void ChangeCustomSerialNumber(short deviceIndex, short serialNumber);



        /// <summary>
        /// Creates the shared instance on first access; that construction also starts the timer.
        /// </summary>
        public static MT Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MT();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to get an MT. Polling starts immediately at 200 ms
        /// intervals.
        /// </summary>
        private MT()
        {
            _timer = new Timer { Interval = 200 };
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }
        public event POSResponseHandler PosResponsed;
        /// <summary>
        /// Restarts the timer in case Dispose disabled it, because the sale result is only ever
        /// read by Timer_Tick. The int returned by SendNumberToPosDevice is not checked, so success
        /// here only means no exception was thrown.
        /// </summary>
        public ActionResult ConnectToSerial(POSType posType, int comPortNumber, PaymentData paymentData, int baudRate)
        {
            try
            {
                _timer.Start();
                var manshourPosType = GetManshourPosType(posType);
                // Device index 0 is the target. The three Persian literals fill the titleDate,
                // titleFactNo and titleCustomer label parameters; the matching values come from
                // paymentData.
                SendNumberToPosDevice(0, comPortNumber, (int)manshourPosType, paymentData.Merchant, "تاریخ",
                    "شماره فاکتور", "مشتری", paymentData.Date,
                    paymentData.TransactionNO, paymentData.Customer, paymentData.Amount, baudRate);
                return ActionResult.SuccessResult();
            }
            catch (Exception ex)
            {
                return ActionResult.UnSuccessResult(ex.Message);
            }
        }

        /// <summary>
        /// Maps the caller's bank type to this DLL's device number, for example POSType.Day to
        /// SayanCartCastlesv5S (8). Unmapped types get default(ManshourPosType), which is 0 and
        /// matches no member because numbering starts at 1.
        /// </summary>
        private ManshourPosType GetManshourPosType(POSType posType)
        {
            switch (posType)
            {
                case POSType.Pasargad:
                    return ManshourPosType.PasargadFanapv3;
                case POSType.Saman:
                    return ManshourPosType.SamanKishS800;
                case POSType.Ayan:
                    return ManshourPosType.AyanPardakhtVeriFoneVx520;
                case POSType.Sadad:
                    return ManshourPosType.SadadBluebird;
                case POSType.Parsian:
                    return ManshourPosType.ParsianBitelIc3300;
                case POSType.Pardakhtnovin:
                    return ManshourPosType.PardakhtNovinTosans80Plus;
                case POSType.Irankish:
                    return ManshourPosType.IranKishIngenico5100;
                case POSType.Behpardakht:
                    return ManshourPosType.BehPardakhtVeriFoneVx520;
                case POSType.Fanava:
                    return ManshourPosType.FanavaTosans80;
                case POSType.Day:
                    return ManshourPosType.SayanCartCastlesv5S;
                default:
                    return default(ManshourPosType);

            }
        }

        /// <summary>
        /// Drives LED index 1 on device 0: true sends state 0 and false sends state 1.
        /// </summary>
        public void ReverseMoneyLEDState(bool on)
        {
            if (!on)
            {
                SetLed(0, 1, 1);
            }
            else
            {
                SetLed(0, 1, 0);
            }
        }
        /// <summary>
        /// Same inversion as the money LED, applied to LED index 2.
        /// </summary>
        public void ReverseLogoLEDState(bool on)
        {
            if (!on)
            {
                SetLed(0, 2, 1);
            }
            else
            {
                SetLed(0, 2, 0);
            }
        }



        /// <summary>
        /// Numbered from 1 in declaration order, so SamanKishS800 = 1, FanavaTosans80 = 2, and so
        /// on up to SadadBluebird = 10. The value is cast to int and passed as typeOfPosDevice.
        /// </summary>
        public enum ManshourPosType
        {
            SamanKishS800 = 1,
            FanavaTosans80,
            ParsianBitelIc3300,
            IranKishIngenico5100,
            PardakhtNovinTosans80Plus,
            PasargadFanapv3,
            BehPardakhtVeriFoneVx520,
            SayanCartCastlesv5S,
            AyanPardakhtVeriFoneVx520,
            SadadBluebird
        }


        /// <summary>
        /// Only stops polling; the instance, its event subscribers and the DLL stay as they are, so
        /// a later Start resumes work.
        /// </summary>
        public void Dispose()
        {
            _timer.Enabled = false;
        }

        public event DeviceStateChangeHandler DeviceStateChanged;
        public event AnswereHandler Answered;
        public event PickUpHandler PickUped;
        public event HangUpHandler HangUped;
        public event DigitDialHandler DigitDialed;
        public event DisplayNumberHandler NumberDisplaied;
        public event RingHandler Ringed;
        public event MissedCallHandler MissedCall;

        /// <summary>
        /// Handles one answer code per tick. Connect can also call this directly, passing an
        /// already-read code as the sender so the code is not lost.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            var buffer = new byte[300];
            var answerCode = sender is short takenAnswer ? takenAnswer : GetNewAnswer(buffer); // an answer Connect took comes as the sender
            if (answerCode != 0)
            {
                // Device and line start at 1, and the native getters overwrite them through ref.
                // Branches whose getter does not set a value, such as lin in case 164, report the
                // initial 1.
                short dev = 1;
                short lin = 1;
                switch (answerCode)
                {
                    case 1:
                        GetAnswer(ref dev, ref lin);
                        Answered?.Invoke(new LineInfo(dev.ToString(), lin));
                        break;
                    case 2:
                        // The fresh buffer is zero-filled, so the bytes after the number are NULs.
                        // Encoding.Default decodes the bytes with the system ANSI code page, and
                        // Replace removes the NULs.
                        var callerIDNumber = new byte[300];
                        GetCallerID(ref dev, ref lin, callerIDNumber);
                        NumberDisplaied?.Invoke(new LineInfo(dev.ToString(), lin), Encoding.Default.GetString(callerIDNumber).Replace("\0", string.Empty));
                        break;
                    case 3:
                        // Stays -1 if the DLL does not write a duration.
                        short duration = -1;
                        GetHockOn(ref dev, ref lin, ref duration);
                        HangUped?.Invoke(new LineInfo(dev.ToString(), lin), duration, string.Empty);
                        break;
                    case 4:
                        GetHockOff(ref dev, ref lin);
                        PickUped?.Invoke(new LineInfo(dev.ToString(), lin));
                        break;
                    case 5:
                        short digit = -1;
                        GetDialNumber(ref dev, ref lin, ref digit);
                        DigitDialed?.Invoke(new LineInfo(dev.ToString(), lin), digit);
                        break;
                    case 6:
                        short ring = -1;
                        GetRing(ref dev, ref lin, ref ring);
                        Ringed?.Invoke(new LineInfo(dev.ToString(), lin), ring);
                        break;
                    // Reads the disconnect details so the answer is consumed, but raises no event.
                    case 7:
                        GetLineDisconnect(ref dev, ref lin);
                        break;
                    case 8:
                        ring = -1;
                        GetMissedCall(ref dev, ref lin, ref ring);
                        MissedCall?.Invoke(new LineInfo(dev.ToString(), lin), ring);
                        break;
                    // A device connect reports its line count, while a disconnect reports 0 lines.
                    case 9:
                        short serialDevice = -1;
                        short lineCount = -1;
                        GetDeviceConnect(ref dev, ref serialDevice, ref lineCount);
                        DeviceStateChanged?.Invoke(DeviceState.Connected, dev.ToString(), lineCount);
                        break;
                    case 10:
                        GetDeviceDisConnect(ref dev);
                        DeviceStateChanged?.Invoke(DeviceState.Disconnected, dev.ToString(), 0);
                        break;
                    // GetOffline is called six times on the same buffers, so only the values from
                    // the sixth call are decoded and shown.
                    case 164:
                        var callerIdType = new byte[300];
                        var offlineNumber = new byte[300];
                        GetOffline(ref dev, callerIdType, offlineNumber);
                        GetOffline(ref dev, callerIdType, offlineNumber);
                        GetOffline(ref dev, callerIdType, offlineNumber);
                        GetOffline(ref dev, callerIdType, offlineNumber);
                        GetOffline(ref dev, callerIdType, offlineNumber);
                        GetOffline(ref dev, callerIdType, offlineNumber);
                        NumberDisplaied?.Invoke(new LineInfo(dev.ToString(), lin), Encoding.Default.GetString(offlineNumber).Replace("\0", string.Empty));
                        break;
                    // Code 21 carries a finished POS transaction. Each field comes back in its own
                    // 300-byte buffer and is decoded the same way as the caller-ID text.
                    case 21:
                        var port = new byte[300];
                        var posResponseCode = new byte[300];
                        var posSN = new byte[300];
                        var posAmount = new byte[300];
                        var posCardNumber = new byte[300];
                        var posTraceNumber = new byte[300];
                        var posRefNumber = new byte[300];
                        GetTransactionPOS(port, posResponseCode, posSN, posAmount, posCardNumber, posTraceNumber, posRefNumber);
                        var responseCode = Encoding.Default.GetString(posResponseCode).Replace("\0", string.Empty);

                        // Stays empty for codes outside 0–20 and 100. The ifs are independent, but
                        // at most one can match a given string. Codes 1 and 13, 6 and 18, and 11
                        // and 14 share the same text.
                        var statusMesage = "";
                        if (responseCode.Equals("0"))
                        {
                            statusMesage = "عملیات پرداخت با موفقیت انجام شد";
                        }
                        if (responseCode.Equals("1"))
                        {
                            statusMesage = "اتمام زمان برای پاسخگویی";
                        }
                        if (responseCode.Equals("2"))
                        {
                            statusMesage = "دریافت داده نادرست";
                        }
                        if (responseCode.Equals("3"))
                        {
                            statusMesage = "لغو از سمت خریدار";
                        }
                        if (responseCode.Equals("4"))
                        {
                            statusMesage = "عدم اتصال به سرور";
                        }
                        if (responseCode.Equals("5"))
                        {
                            statusMesage = "سیستم مشغول است";
                        }
                        if (responseCode.Equals("6"))
                        {
                            statusMesage = "تراکنش تکراری";
                        }
                        if (responseCode.Equals("7"))
                        {
                            statusMesage = "ساعت و تاریخ اشتباه";
                        }
                        if (responseCode.Equals("8"))
                        {
                            statusMesage = "موجودی کمتر از سفارش است";
                        }
                        if (responseCode.Equals("9"))
                        {
                            statusMesage = "رمز اشتباه";
                        }
                        if (responseCode.Equals("10"))
                        {
                            statusMesage = "تراکنش غیر مجاز";
                        }
                        if (responseCode.Equals("11"))
                        {
                            statusMesage = "بیش از حد مجاز";
                        }
                        if (responseCode.Equals("12"))
                        {
                            statusMesage = "نقض امنیتی";
                        }
                        if (responseCode.Equals("13"))
                        {
                            statusMesage = "اتمام زمان برای پاسخگویی";
                        }
                        if (responseCode.Equals("14"))
                        {
                            statusMesage = "بیش از حد مجاز";
                        }
                        if (responseCode.Equals("15"))
                        {
                            statusMesage = "کارت غیرفعال";
                        }
                        if (responseCode.Equals("16"))
                        {
                            statusMesage = "مشکل در صادرکننده پین کد";
                        }
                        if (responseCode.Equals("17"))
                        {
                            statusMesage = "عملیات متوقف شد";
                        }
                        if (responseCode.Equals("18"))
                        {
                            statusMesage = "تراکنش تکراری";
                        }
                        if (responseCode.Equals("19"))
                        {
                            statusMesage = "عدم اتصال به پوز";
                        }
                        if (responseCode.Equals("20"))
                        {
                            statusMesage = "تنظیمات دستگاه را بررسی نمایید";
                        }
                        if (responseCode.Equals("100"))
                        {
                            statusMesage = "خطای ناشناس";
                        }

                        // Only "0" counts as success and carries the amount, card number,
                        // reference and trace number. For example, "9" yields UnSuccessd("9",
                        // message for 9), and an unlisted code such as "42" yields
                        // UnSuccessd("42", "").
                        if (responseCode.Equals("0"))
                        {
                            PosResponsed?.Invoke(POSResponse.Successd(Encoding.Default.GetString(posAmount).Replace("\0", string.Empty),
                                Encoding.Default.GetString(posCardNumber).Replace("\0", string.Empty), "", "", Encoding.Default.GetString(posRefNumber).Replace("\0", string.Empty), responseCode, "", Encoding.Default.GetString(posTraceNumber).Replace("\0", string.Empty)));
                        }
                        else
                        {
                            PosResponsed?.Invoke(POSResponse.UnSuccessd(responseCode,
                                statusMesage));
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Asks the DLL to list devices, then polls for up to one second of wall-clock time until
        /// code 9 reports a connected device. The loop spins without sleeping or pumping messages,
        /// so a timer on the same thread cannot tick meanwhile. Returns the connected device index
        /// as text, or an unsuccessful "Timeout!!!" result.
        /// </summary>
        public ActionResult Connect(string portNumber)
        {
            try
            {
                var start = DateTime.Now;
                var isConnected = false;
                short deviceIndex = 0;
                _timer.Start();
                GetListDevice();
                while (!isConnected && DateTime.Now < start.AddSeconds(1))
                {
                    var buffer = new byte[300];
                    var answerCode = GetNewAnswer(buffer);
                    if (answerCode != 0)
                    {
                        // Reset to 1 for each answer before GetDeviceConnect overwrites it,
                        // matching the starting value Timer_Tick uses.
                        deviceIndex = 1;
                        switch (answerCode)
                        {
                            case 9:
                                short serialDevice = -1;
                                short lineCount = -1;
                                GetDeviceConnect(ref deviceIndex, ref serialDevice, ref lineCount);
                                DeviceStateChanged?.Invoke(DeviceState.Connected, deviceIndex.ToString(), lineCount);
                                isConnected = true;
                                break;
                            default:
                                // Hands any other code to Timer_Tick as a boxed short sender so
                                // its event still fires. For example, ring code 6 read here
                                // becomes a Ringed event.
                                Timer_Tick(answerCode, EventArgs.Empty);
                                break;
                        }
                    }
                }
                if (isConnected)
                {
                    return ActionResult.SuccessResult(deviceIndex.ToString());
                }
                else
                {
                    return ActionResult.UnSuccessResult("Timeout!!!");
                }

            }
            catch (Exception ex)
            {
                return ActionResult.UnSuccessResult(ex.Message);
            }
        }

        public void Disconnect()
        {

        }
    }
}
