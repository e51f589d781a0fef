/*
 * Maps one call-log record from the Tilda library onto the ICallerID events, for both Tilda-based
 * classes. Its checks are independent, so one record can raise several events. The handlers arrive
 * as delegate values taken when the caller invoked it. Any of them may be null, hence ?.Invoke.
 */
using TildaCIDHID.Public;

namespace PlusDotNetDependencies.CallerID.TildaKish
{
    internal class TildaKishHelper
    {
        internal static void ProcessCallLog(string deviceID, CalllogDetail callogdetail, AnswereHandler answered, PickUpHandler pickUped, HangUpHandler hangUped, DigitDialHandler digitDialed, DisplayNumberHandler numberDisplaied, RingHandler ringed, MissedCallHandler missedCall)
        {
            var lineInfo = new LineInfo(deviceID, callogdetail.LineNumber);

            var updatedFields = callogdetail.sUpdateFileds;

            if (callogdetail.Status == "Missed Call")
            {
                missedCall?.Invoke(lineInfo, int.Parse(callogdetail.Rings));
            }


            // A "Hookoff" update with NewCall is reported as a pick-up. Without NewCall it is
            // reported as Answered by the check further down.
            if (updatedFields.StartsWith("Hookoff") && updatedFields.Contains("NewCall"))
            {
                pickUped?.Invoke(lineInfo);
            }

            if (updatedFields.StartsWith("Hookon"))
            {
                hangUped?.Invoke(lineInfo, callogdetail.Duration, callogdetail.DialNumber);
            }

            if (updatedFields.StartsWith("Rings"))
            {
                ringed?.Invoke(lineInfo, int.Parse(callogdetail.Rings));
            }

            if (updatedFields.StartsWith("Number-"))
            {
                numberDisplaied?.Invoke(lineInfo, callogdetail.Number);
            }

            if (updatedFields.StartsWith("Hookoff") && !updatedFields.Contains("NewCall"))
            {
                answered?.Invoke(lineInfo);
            }

            if (updatedFields.Contains("DigitDialNumber"))
            {
                // Only the last character of DigitDialNumber is parsed, so "123" reports the digit
                // 3.
                var digit = short.Parse(callogdetail.DigitDialNumber.Substring(callogdetail.DigitDialNumber.Length - 1, 1));

                digitDialed?.Invoke(lineInfo, digit);
            }
        }
    }
}
