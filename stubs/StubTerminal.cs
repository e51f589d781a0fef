// Shared helper of the payment-terminal stand-ins in this folder (a stand-in, not a vendor SDK): what
// every stand-in terminal answers a sale with, and the one switch a test or a run sets to have it declined.
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    public static class StubTerminal
    {
        // null: every terminal approves the next sales; otherwise they answer them with this bank response code.
        public static string DeclineCode;

        public const string TerminalId = "00000004";
        public const string MaskedCard = "603799******1234";

        private static int _trace;

        public static bool Approved
        {
            get { return DeclineCode == null; }
        }

        // The decline code where an SDK's field is an int.
        public static int DeclineNumber
        {
            get
            {
                int code;
                return int.TryParse(DeclineCode, out code) ? code : -1;
            }
        }

        // A fresh trace number per sale, 1, 2, 3, ...
        public static int NextTrace()
        {
            return Interlocked.Increment(ref _trace);
        }

        // Six-digit trace (STAN).
        public static string Stan(int trace)
        {
            return (trace % 1000000).ToString("D6", CultureInfo.InvariantCulture);
        }

        // Twelve-digit reference number: today's yyMMdd and the trace.
        public static string Rrn(int trace)
        {
            return Now("yyMMdd") + Stan(trace);
        }

        // Now in the Gregorian calendar, whatever the current culture.
        public static string Now(string format)
        {
            return DateTime.Now.ToString(format, CultureInfo.InvariantCulture);
        }

        // Runs the terminal's answer on a pool thread, a moment after the SDK call has returned.
        public static void Later(Action answer)
        {
            Task.Delay(50).ContinueWith(t => answer());
        }
    }
}
