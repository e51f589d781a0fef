using System;
using TildaCIDHID.HID;
using TildaCIDHID.Public;

using System.Windows.Forms;
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.CallerID.TildaKish
{
    internal class TildaKishHelper
    {
        internal static void ProcessCallLog(string deviceID, CalllogDetail callogdetail, AnswereHandler answered, PickUpHandler pickUped, HangUpHandler hangUped, DigitDialHandler digitDialed, DisplayNumberHandler numberDisplaied, RingHandler ringed, MissedCallHandler missedCall)
        {
            var lineInfo = new LineInfo(deviceID, callogdetail.LineNumber);

            var str = callogdetail.sUpdateFileds;

            if (callogdetail.Status == "Missed Call")
            {
                missedCall?.Invoke(lineInfo, int.Parse(callogdetail.Rings));
            }


            if (str.StartsWith("Hookoff") && str.Contains("NewCall"))
            {
                pickUped?.Invoke(lineInfo);
            }

            if (str.StartsWith("Hookon"))
            {
                hangUped?.Invoke(lineInfo, callogdetail.Duration, callogdetail.DialNumber);
            }

            if (str.StartsWith("Rings"))
            {
                ringed?.Invoke(lineInfo, int.Parse(callogdetail.Rings));
            }

            if (str.StartsWith("Number-"))
            {
                numberDisplaied?.Invoke(lineInfo, callogdetail.Number);
            }

            if (str.StartsWith("Hookoff") && !str.Contains("NewCall"))
            {
                answered?.Invoke(lineInfo);
            }

            if (str.Contains("DigitDialNumber"))
            {
                var digit = short.Parse(callogdetail.DigitDialNumber.Substring(callogdetail.DigitDialNumber.Length - 1, 1));

                digitDialed?.Invoke(lineInfo, digit);
            }
        }
    }
}
