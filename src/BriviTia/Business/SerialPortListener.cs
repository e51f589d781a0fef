/*
 * Drives a scale over a serial port with a ModBus request/reply exchange and keeps a Scale
 * object's Status and Weight in step with the replies. The constructor sets up the port and an
 * optional polling timer, then opens the port, which sends Reset. Bytes from the DataReceived
 * event are joined to any leftover partial message and passed to ProcessMessage, which may recurse
 * over trailing bytes and send follow-up commands. SendCommand starts the timer only for
 * GetWeight, and each tick resends the last function and checks for silence. _pendingBuffer and
 * _lastFunction are shared across the serial event, timer and caller threads.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace BriviTia.Business
{
    public class SerialPortListener : IScaleListner, IDisposable
    {
        private SerialPort _serialPort;
        private Thread _listenerThread;
        private System.Timers.Timer _functionTimer;
        /// <summary>
        /// Bytes of an incomplete message kept between DataReceived events and placed in front of
        /// the next read; an empty array means nothing is pending.
        /// </summary>
        private byte[] _pendingBuffer;
        private int _realData;
        /// <summary>
        /// Function of the last successful write; each timer tick sends it again.
        /// </summary>
        private ModBusMessage.Functions _lastFunction;
        private Scale _scale;

        public SerialPortListener(Scale currentScale, string comPortName, bool functionTimerEnbaled = false, int functionTimerInterval = 100, StopBits stopBits = StopBits.One, Parity parity = Parity.None, int baudrate = 115200, int dataBits = 8)
        {
            _pendingBuffer = new byte[0];
            Scale = currentScale;
            _serialPort = new SerialPort
            {
                BaudRate = baudrate,
                DataBits = dataBits,
                PortName = comPortName,
                Encoding = Encoding.UTF8,
                StopBits = stopBits,
                Parity = parity
            };
            _functionTimer = new System.Timers.Timer();
            // The Elapsed handler is attached and the timer stopped again, so polling starts only
            // when SendCommand first sends GetWeight.
            if (functionTimerEnbaled)
            {
                _functionTimer.Enabled = true;
                _functionTimer.Interval = functionTimerInterval;
                _functionTimer.Elapsed += OnFunctionTimerElapsed;
                _functionTimer.Stop();
            }
            else
            {
                // No Elapsed handler is attached here, so later Start calls from SendCommand raise
                // ticks that run nothing.
                _functionTimer.Enabled = false;
            }
            // Opening sends Reset; its reply leads through RestartAfterDelay to a 5 s pause and
            // then GetWeight polling.
            OpenPort();
        }

        public Scale Scale
        {
            get { return _scale; }
            private set { _scale = value; }
        }

        public void RunListenerThread()
        {
            // Runs OpenPort on a new thread, which closes the port if it is open, reopens it and
            // sends Reset again.
            _listenerThread = new Thread(OpenPort);
            _listenerThread.Start();
        }

        private void OnFunctionTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // With an interval of 100, an online scale is marked offline after 150 ms without a
            // reply; once offline, after 400 ms the polled function falls back to GetWeight. A
            // LastResponseReceiveTime of DateTime.MinValue means no reply yet, so both checks are
            // skipped.
            int timeout = Convert.ToInt32(_functionTimer.Interval) + 50;
            if (Scale.Status == Scale.ScaleStatus.Online && Scale.LastResponseReceiveTime != DateTime.MinValue)
            {
                if ((DateTime.Now - Scale.LastResponseReceiveTime).TotalMilliseconds >= timeout)
                    Scale.Status = Scale.ScaleStatus.Offline;
            }
            else if (Scale.Status == Scale.ScaleStatus.Offline && Scale.LastResponseReceiveTime != DateTime.MinValue)
            {
                timeout = Convert.ToInt32(_functionTimer.Interval * 4d);
                if ((DateTime.Now - Scale.LastResponseReceiveTime).TotalMilliseconds >= timeout)
                    _lastFunction = ModBusMessage.Functions.GetWeight;
            }
            // If _lastFunction is not GetWeight, this send also stops the timer, ending polling.
            SendCommand(_lastFunction);
        }

        private void OpenPort()
        {
            try
            {
                if (_serialPort != null && _serialPort.IsOpen)
                    _serialPort.Close();
                // Removing before adding keeps exactly one handler attached when OpenPort runs
                // more than once.
                _serialPort.DataReceived -= OnDataReceived;
                _serialPort.DataReceived += OnDataReceived;
                _serialPort.Encoding = Encoding.UTF8;
                _serialPort.Open();
                SendCommand(ModBusMessage.Functions.Reset);
            }
            catch (Exception)
            {
                // Only open or close failures land here, because SendCommand catches its own write
                // errors.
                Scale.Status = Scale.ScaleStatus.ConnectionFailed;
            }
        }

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                byte[] data;
                if (_pendingBuffer.Length == 0)
                {
                    data = new byte[_serialPort.BytesToRead];
                    _serialPort.Read(data, 0, data.Length);
                    ProcessMessage(data);
                }
                else
                {
                    // Example: 3 pending bytes and 5 available give an 8-byte array, with the
                    // pending bytes at 0 to 2 and new bytes read into 3 to 7.
                    data = new byte[_pendingBuffer.Length + _serialPort.BytesToRead];
                    Buffer.BlockCopy(_pendingBuffer, 0, data, 0, _pendingBuffer.Length);
                    _serialPort.Read(data, _pendingBuffer.Length, data.Length - _pendingBuffer.Length);
                    ProcessMessage(data);
                }
            }
            catch (Exception)
            {
                // Drains unread input and drops partial bytes, so the next event starts from a
                // clean buffer.
                _serialPort.ReadExisting();
                _pendingBuffer = new byte[0];
            }
        }

        /// <summary>
        /// Returns true when the data was handled or kept for later, false on an error reply. The
        /// timestamp is set before parsing, so any bytes count as a response for the offline
        /// checks; _pendingBuffer is cleared so each branch decides what remains.
        /// </summary>
        private bool ProcessMessage(byte[] data)
        {
            Scale.LastResponseReceiveTime = DateTime.Now;
            _pendingBuffer = new byte[0];
            ModBusMessage message = new ModBusMessage(data);
            bool failed = false;
            if (message.Status == ModBusMessage.MessageStatus.Valid)
            {
                if (message.Function == ModBusMessage.Functions.GetWeight)
                {
                    Scale.Status = Scale.ScaleStatus.Online;
                    _realData = message.RealData;
                    if (message.Weight >= 0d)
                    {
                        // The raw weight is divided by 1000, so 2500 becomes 2.5.
                        Scale.Weight = message.Weight / 1000d;
                        failed = false;
                        // Bytes past the first message are parsed as the next one by a recursive
                        // call, whose result sets failed and which may leave its own remainder in
                        // _pendingBuffer.
                        if (data.Length > message.MessageData.Length)
                        {
                            int remaining = data.Length - message.MessageData.Length;
                            _pendingBuffer = new byte[remaining];
                            Buffer.BlockCopy(data, message.MessageData.Length, _pendingBuffer, 0, remaining);
                            failed = !ProcessMessage(_pendingBuffer);
                        }
                    }
                    else
                    {
                        // Negative weights are codes; returning false here skips the ErrorGeneral
                        // assignment at the end, so the specific status stays.
                        if (message.Weight == -1d)
                            Scale.Status = Scale.ScaleStatus.UnderWeight;
                        else if (message.Weight == -2d)
                            Scale.Status = Scale.ScaleStatus.OverWeight;
                        else if (message.Weight == -3d)
                            Scale.Status = Scale.ScaleStatus.AutoZeroWeightExceededLimit;
                        else
                            Scale.Status = Scale.ScaleStatus.ErrorGeneral;
                        return false;
                    }
                }
                else if (message.Function == ModBusMessage.Functions.Reset)
                {
                    Scale.Status = Scale.ScaleStatus.Reseting;
                    failed = false;
                    // This blocks the receiving thread for 5 s before polling resumes.
                    RestartAfterDelay(5000);
                }
                else if (message.Function == ModBusMessage.Functions.Error)
                {
                    failed = true;
                }
                else if (message.Function == ModBusMessage.Functions.GetRealData)
                {
                    failed = false;
                    if (data.Length > message.MessageData.Length)
                    {
                        int remaining = data.Length - message.MessageData.Length;
                        _pendingBuffer = new byte[remaining];
                        Buffer.BlockCopy(data, message.MessageData.Length, _pendingBuffer, 0, remaining);
                        failed = !ProcessMessage(_pendingBuffer);
                    }
                }
                else if (message.Function == ModBusMessage.Functions.SetZero)
                {
                    Scale.Status = Scale.ScaleStatus.SettingZero;
                    failed = false;
                    SendCommand(ModBusMessage.Functions.GetWeight);
                }
                else if (message.Function == ModBusMessage.Functions.CalibrationPutWeight)
                {
                    Scale.Status = Scale.ScaleStatus.CalibrationAwaitingWeight;
                    failed = false;
                }
                else if (message.Function == ModBusMessage.Functions.CalibrationError)
                {
                    Scale.Status = Scale.ScaleStatus.CalibrationFailed;
                    failed = false;
                    // Blocks the receiving thread for 5 s, then stops polling and sends Reset,
                    // whose reply restarts polling.
                    Thread.Sleep(5000);
                    _functionTimer.Stop();
                    SendCommand(ModBusMessage.Functions.Reset);
                }
                else if (message.Function == ModBusMessage.Functions.CalbrationSuccess)
                {
                    Scale.Status = Scale.ScaleStatus.CalibrationSucceeded;
                    failed = false;
                    Thread.Sleep(5000);
                    SendCommand(ModBusMessage.Functions.Reset);
                }
            }
            else if (message.Status == ModBusMessage.MessageStatus.InvalidMessageLength)
            {
                // The whole buffer is kept and prefixed to the next read.
                _pendingBuffer = new byte[data.Length];
                Buffer.BlockCopy(data, 0, _pendingBuffer, 0, data.Length);
                failed = false;
            }
            else if (data.Length < message.Length + 5)
            {
                // Data shorter than the message's declared Length plus 5 is treated as incomplete
                // and kept rather than rejected.
                _pendingBuffer = new byte[data.Length];
                Buffer.BlockCopy(data, 0, _pendingBuffer, 0, data.Length);
                failed = false;
            }
            else
            {
                // Anything else is dropped and reported as a general error.
                _pendingBuffer = new byte[0];
                failed = true;
            }
            if (failed)
                Scale.Status = Scale.ScaleStatus.ErrorGeneral;
            return !failed;
        }

        private void RestartAfterDelay(int delay)
        {
            // The timer is stopped during the blocking wait so no tick resends a command; the
            // GetWeight send afterwards also starts it.
            _functionTimer.Stop();
            Thread.Sleep(delay);
            _functionTimer.Start();
            SendCommand(ModBusMessage.Functions.GetWeight);
        }

        /// <summary>
        /// Returns false if stopping or closing throws; the handler is removed before Close so no
        /// event runs during shutdown.
        /// </summary>
        public bool ClosePort()
        {
            try
            {
                if (_functionTimer.Enabled)
                    _functionTimer.Stop();
                if (_serialPort != null)
                {
                    _serialPort.DataReceived -= OnDataReceived;
                    _serialPort.Close();
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The timer runs only while GetWeight is the current command, so any other command stops
        /// polling. _lastFunction changes only after a successful write; a write failure sets
        /// ErrorGeneral instead.
        /// </summary>
        public void SendCommand(ModBusMessage.Functions function)
        {
            try
            {
                if (function != ModBusMessage.Functions.GetWeight)
                    _functionTimer.Stop();
                else
                    _functionTimer.Start();
                ModBusMessage message = new ModBusMessage(function);
                byte[] messageData = message.MessageData;
                _serialPort.Write(messageData, 0, messageData.Length);
                _lastFunction = function;
            }
            catch (Exception)
            {
                Scale.Status = Scale.ScaleStatus.ErrorGeneral;
            }
        }

        public void GetWeight()
        {
            SendCommand(ModBusMessage.Functions.GetWeight);
        }

        public void Reset()
        {
            SendCommand(ModBusMessage.Functions.Reset);
        }

        public void SetZero()
        {
            SendCommand(ModBusMessage.Functions.SetZero);
        }

        public void Calibrate()
        {
            SendCommand(ModBusMessage.Functions.CalibrationStart);
        }

        /// <summary>
        /// The result of ClosePort is ignored here.
        /// </summary>
        public void Dispose()
        {
            ClosePort();
        }
    }
}
