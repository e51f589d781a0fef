using TildaCIDHID.Public;

namespace PlusDotNetDependencies.CallerID.TildaKish
{
    internal class TildaKishHelper
    {
        internal static void ProcessCallLog(string deviceID, CalllogDetail callLogDetail, AnswereHandler answered, PickUpHandler pickUped, HangUpHandler hangUped, DigitDialHandler digitDialed, DisplayNumberHandler numberDisplaied, RingHandler ringed, MissedCallHandler missedCall)
        {
            var lineInfo = new LineInfo(deviceID, callLogDetail.LineNumber);

            var updatedFields = callLogDetail.sUpdateFileds;

            if (callLogDetail.Status == "Missed Call")
            {
                missedCall?.Invoke(lineInfo, int.Parse(callLogDetail.Rings));
            }


            if (updatedFields.StartsWith("Hookoff") && updatedFields.Contains("NewCall"))
            {
                pickUped?.Invoke(lineInfo);
            }

            if (updatedFields.StartsWith("Hookon"))
            {
                hangUped?.Invoke(lineInfo, callLogDetail.Duration, callLogDetail.DialNumber);
            }

            if (updatedFields.StartsWith("Rings"))
            {
                ringed?.Invoke(lineInfo, int.Parse(callLogDetail.Rings));
            }

            if (updatedFields.StartsWith("Number-"))
            {
                numberDisplaied?.Invoke(lineInfo, callLogDetail.Number);
            }

            if (updatedFields.StartsWith("Hookoff") && !updatedFields.Contains("NewCall"))
            {
                answered?.Invoke(lineInfo);
            }

            if (updatedFields.Contains("DigitDialNumber"))
            {
                var digit = short.Parse(callLogDetail.DigitDialNumber.Substring(callLogDetail.DigitDialNumber.Length - 1, 1));

                digitDialed?.Invoke(lineInfo, digit);
            }
        }
    }
}
