/*
 * Turns text messages from a serial caller-ID device into call events. Connect opens the port and
 * starts a timer. Each DataReceived read is kept only if it starts with 'L' and contains '@'. The
 * digits after the 'L' pick the line whose state is kept in lineList, and regex patterns then
 * decide which events to raise. Ring and DisplayNumber entries queued per line let a later pick-up
 * be reported as Answered. Timer_Tick reads the same queues to report rings that stopped without a
 * pick-up as MissedCall.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.CallerID.GeneralSrial
{
    public class GeneralSrialCallerID : ICallerID
    {
        private SerialPort serialPort;

        private LineData currentLine;

        /// <summary>
        /// Every pattern is anchored at 'L' and needs a digit right before its code. The checks in
        /// SerialPort_DataReceived are independent, so each pattern a message matches raises its
        /// own event.
        /// </summary>
        private const string PickUpPattern = "^L.*[0-9]HF@";
        private const string HangUpPattern = "^L.*[0-9]HND: T";
        private const string DialDigitPattern = "^L.*[0-9]D[0-9]@";
        /// <summary>
        /// Unlike HangUpPattern, a digit must come right before " T", so a dialed number sits
        /// between ':' and " T". The hang-up form has nothing between them.
        /// </summary>
        private const string DialPattern = "^L.*[0-9]HND:.*[0-9] T";
        private const string RingPattern = "^L.*[0-9]R.*[0-9]@";
        private const string DisplayNumberPattern = "^L.*[0-9]C.*[0-9]@";
        private const string TrueLinePattern = "^L.*@";

        private class LineData
        {
            public LineData()
            {
                Queue = new ConcurrentQueue<LineAction>();
            }
            public int PortNumber { get; set; }
            public ConcurrentQueue<LineAction> Queue { get; set; }
            public DateTime LastRingTime { get; set; }
            public int LastRingCount { get; set; }

        }

        /// <summary>
        /// Keyed by the PortNumber of the LineInfo built from the parsed line number. An entry is
        /// added on a line's first message and is never removed.
        /// </summary>
        private ConcurrentDictionary<int, LineData> lineList = new ConcurrentDictionary<int, LineData>();

        private readonly Timer _timer;

        #region Events
        /// <summary>
        /// These events start with empty handlers so they can always be raised. MissedCall and
        /// DeviceStateChanged start null, which is why they are raised with ?.
        /// </summary>
        public event AnswereHandler Answered = d => { };

        public event PickUpHandler PickUped = d => { };

        public event HangUpHandler HangUped = (d, e, m) => { };

        public event DigitDialHandler DigitDialed = (d, e) => { };

        public event DisplayNumberHandler NumberDisplaied = (d, e) => { };

        public event RingHandler Ringed = (d, e) => { };

        public event MissedCallHandler MissedCall;

        public event DeviceStateChangeHandler DeviceStateChanged;
        #endregion

        public GeneralSrialCallerID()
        {
            _timer = new Timer();
            // With the six-second check in Timer_Tick, a missed call is reported just over 6 to
            // about 11 seconds after the last ring. A ring that is 1 s old at one tick is 6.01 s
            // old at the next, and is reported there.
            _timer.Interval = 5010;
            _timer.Tick += Timer_Tick;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            foreach (var line in lineList)
            {
                // For an empty queue, LastOrDefault yields default(LineAction). A line's queue is
                // empty after a pick-up or a missed-call report.
                var lastAction = line.Value.Queue.LastOrDefault();

                switch (lastAction)
                {
                    case LineAction.None:
                        continue;
                    case LineAction.Ring:
                    case LineAction.DisplayNumber:
                        // Only Ring sets LastRingTime, so a DisplayNumber that follows a ring is
                        // timed from that ring. Replacing the queue below makes later ticks skip
                        // the line, so each missed call is raised once.
                        if (DateTime.Now - line.Value.LastRingTime > new TimeSpan(0, 0, 6))
                        {
                            MissedCall?.Invoke(new LineInfo(serialPort.PortName, line.Key), line.Value.LastRingCount);
                            line.Value.Queue = new ConcurrentQueue<LineAction>();
                        }
                        break;
                }
            }
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Each ReadExisting result is handled as one message. Trim removes surrounding
            // whitespace and line endings before the anchored patterns run.
            var response = serialPort.ReadExisting().Trim(); //Uses ASCII encoding by default.

            Regex lineRegEx = new Regex(TrueLinePattern);

            if (!lineRegEx.IsMatch(response))
                return;

            // Scans the digits after the leading 'L'. The '@' that the filter guarantees stops the
            // scan before the end of the string. For "L12R3@" the scan stops at index 3 and the
            // line number is "12".
            int index = 1;

            while (char.IsDigit(response[index]))
            {
                index++;
            }

            var currentLineInfo = new LineInfo(serialPort.PortName, int.Parse(response.Substring(1, index - 1)));

            if (lineList.ContainsKey(currentLineInfo.PortNumber))
            {
                currentLine = lineList[currentLineInfo.PortNumber];
            }
            else
            {
                currentLine = new LineData();

                lineList.TryAdd(currentLineInfo.PortNumber, currentLine);
            }

            //Hook off
            Regex pickUpRegEx = new Regex(PickUpPattern);

            if (pickUpRegEx.IsMatch(response))
            {
                // The last queued action separates a ringing call from an outgoing pick-up: Ring
                // or DisplayNumber raises Answered, and None raises PickUped.
                switch (currentLine.Queue.LastOrDefault())
                {
                    case LineAction.None:
                        PickUped?.Invoke(currentLineInfo);
                        break;
                    case LineAction.Ring:
                        Answered?.Invoke(currentLineInfo);
                        break;
                    default:

                        if (currentLine.Queue.Last() == LineAction.DisplayNumber)
                        {
                            Answered?.Invoke(currentLineInfo);
                        }
                        else
                        {
                            PickUped?.Invoke(currentLineInfo);
                        }

                        break;
                }

                // The queue is cleared so the timer does not later report the answered call as
                // missed.
                currentLine.Queue = new ConcurrentQueue<LineAction>();
            }

            //Hook on
            Regex hangUpRegEx = new Regex(HangUpPattern);

            if (hangUpRegEx.IsMatch(response))
            {
                var duration = GetContentBetwen(response, "T", "@");

                HangUped?.Invoke(currentLineInfo, int.Parse(duration), string.Empty);
            }

            //Dial digits
            Regex dialDigitRegExp = new Regex(DialDigitPattern);

            if (dialDigitRegExp.IsMatch(response))
            {
                var digit = GetContentBetwen(response, "D", "@");

                DigitDialed?.Invoke(currentLineInfo, int.Parse(digit));
            }

            //Dial
            Regex DialRegEx = new Regex(DialPattern);

            if (DialRegEx.IsMatch(response))
            {
                var duration = GetContentBetwen(response, "T", "@");

                // The dialed number is the text between the first ':' and the first " T". It goes
                // in the third HangUped argument, where a plain hang-up passes an empty string.
                var dialedNumber = GetContentBetwen(response, ":", " T");

                HangUped?.Invoke(currentLineInfo, int.Parse(duration), dialedNumber);
            }

            //Ring
            Regex ringRegEx = new Regex(RingPattern);

            if (ringRegEx.IsMatch(response))
            {
                currentLine.Queue.Enqueue(LineAction.Ring);
                // The time and count feed the missed-call check in Timer_Tick. For "L2R3@",
                // GetContentBetwen slices from just after 'R' (index 3) up to '@' (index 4),
                // giving 3.
                currentLine.LastRingTime = DateTime.Now;

                var count = GetContentBetwen(response, "R", "@");

                currentLine.LastRingCount = int.Parse(count);

                Ringed?.Invoke(currentLineInfo, int.Parse(count));
            }

            //Display number
            Regex displayNumberRegExp = new Regex(DisplayNumberPattern);

            if (displayNumberRegExp.IsMatch(response))
            {
                currentLine.Queue.Enqueue(LineAction.DisplayNumber);

                var number = GetContentBetwen(response, "C", "@");

                NumberDisplaied?.Invoke(currentLineInfo, number);
            }
        }

        /// <summary>
        /// Returns the text after the first occurrence of start, up to the first occurrence of end.
        /// Both are searched from the beginning of the string.
        /// </summary>
        private static string GetContentBetwen(string response, string start, string end)
        {
            var startIndex = response.IndexOf(start) + 1;
            var endIndex = response.IndexOf(end);
            return response.Substring(startIndex, endIndex - startIndex);
        }

        public ActionResult Connect(string portNumber)
        {
            try
            {
                if (serialPort != null && serialPort.IsOpen)
                {
                    serialPort.Close();
                }

                serialPort = new SerialPort(portNumber, 115200, Parity.None)
                {
                    StopBits = StopBits.One
                };

                serialPort.DataReceived += SerialPort_DataReceived;

                // Any exception from here on skips the Connected event and the timer start. It is
                // returned as an unsuccessful result with the exception message.
                serialPort.Open();

                DeviceStateChanged?.Invoke(DeviceState.Connected, portNumber, 0);

                _timer.Start();

                return ActionResult.SuccessResult(portNumber);
            }
            catch (Exception ex)
            {
                return ActionResult.UnSuccessResult(ex.Message);
            }
        }

        /// <summary>
        /// Only the port is closed. lineList and the running timer are kept, so a later Connect
        /// continues with the same per-line history.
        /// </summary>
        public void Disconnect()
        {
            serialPort.Close();
        }
    }
}
