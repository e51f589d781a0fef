/*
 * Wraps a scale on a serial port. The constructor builds a Scale from the stability-sample and
 * precision settings, passes it to a SerialPortListener with the port settings, and stores itself
 * as the static CurrentManager. Weight, zero, reset and calibrate requests go through the
 * listener, while tare changes go straight to the shared Scale.
 */
using System.IO.Ports;
using BriviTia.Business;

namespace BriviTia
{
	public class LandaroScaleManager
	{
		public LandaroScaleManager(string comPortName, bool enableFunctionTimer = false, int functionTimerInterval = 100, int stabilitySampleCount = 6, double primaryLimit = 15.0, double primaryPreceision = 0.005, double secondaryLimit = 30.0, double secondaryPrecision = 0.01, StopBits stopBits = StopBits.One, Parity parity = Parity.None, int baudrate = 115200, int dataBits = 8)
		{
			this.CurrentScale = new Scale(stabilitySampleCount, primaryLimit, primaryPreceision, secondaryLimit, secondaryPrecision);
			this.CurrentListerMode = LandaroScaleManager.ListenerMode.Serial;
			this.listener = new SerialPortListener(this.CurrentScale, comPortName, enableFunctionTimer, functionTimerInterval, stopBits, parity, baudrate, dataBits);
			// Every new instance overwrites this static reference, so it points at the manager
			// constructed last.
			LandaroScaleManager.CurrentManager = this;
		}

		public Scale CurrentScale { get; private set; }

		public LandaroScaleManager.ListenerMode CurrentListerMode { get; private set; }

		public static LandaroScaleManager CurrentManager { get; private set; }

		public void GetWeight()
		{
			this.listener.GetWeight();
		}

		public void ApplyTare()
		{
			this.CurrentScale.ApplyTare(0.0);
		}

		public void ClearTare()
		{
			this.CurrentScale.ClearTare();
		}

		public void SetZero()
		{
			this.listener.SetZero();
		}

		public void Reset()
		{
			this.listener.Reset();
		}

		public void Calibrate()
		{
			this.listener.Calibrate();
		}

		/// <summary>
		/// Static, so the available port names can be listed before a manager exists and a name
		/// chosen for the constructor.
		/// </summary>
		public static string[] GetSeialPorts()
		{
			return SerialPort.GetPortNames();
		}

		public void CloseListner()
		{
			this.listener.ClosePort();
		}

		private SerialPortListener listener;

		public enum ListenerMode
		{
			Serial,
			TCP
		}
	}
}
