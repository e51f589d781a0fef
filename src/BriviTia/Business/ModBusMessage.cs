/*
 * Builds and parses frames laid out as address, function code, data length, data bytes and a
 * two-byte CRC. The byte-array constructor runs InitializeRecieveMessage, VerifyCRC and
 * ExtractData in that order, stops at the first failure and records the reason in Status. The
 * function constructor builds a one-byte request whose frame is read from MessageData. Both
 * directions compute the CRC with Crc16 over CRCData, which leaves out the address byte.
 */
using System;
using System.Globalization;

namespace BriviTia.Business
{
	public class ModBusMessage
	{
		public const byte DefaultAddress = 1;

		public ModBusMessage(byte[] rawMessage)
		{
			if (this.InitializeRecieveMessage(rawMessage))
			{
				if (this.VerifyCRC())
				{
					if (this.ExtractData())
					{
						this.Status = ModBusMessage.MessageStatus.Valid;
						return;
					}
					this.Status = ModBusMessage.MessageStatus.InvalidData;
					return;
				}
				else
				{
					this.Status = ModBusMessage.MessageStatus.InvalidCRC;
				}
			}
		}

		public ModBusMessage(ModBusMessage.Functions currentFunction)
		{
			this.createOutputMessage(currentFunction);
		}

		/// <summary>
		/// Set by the first GetWeight reply whose weight parses as exactly zero, and shared by all
		/// instances; later zero readings leave ZeroRealData unchanged.
		/// </summary>
		public static bool ZeroRealDataSaved { get; private set; }

		public static int ZeroRealData { get; private set; }

		public ModBusMessage.MessageStatus Status { get; private set; }

		public ModBusMessage.Functions Function { get; private set; }

		public byte Address { get; private set; }

		public byte[] Data { get; private set; }

		public double Weight { get; private set; }

		public int RealData { get; private set; }

		/// <summary>
		/// The bytes the checksum covers are the function code, Length, then Data; for an outgoing
		/// request this is [function, 1, 0].
		/// </summary>
		public byte[] CRCData
		{
			get
			{
				byte[] crcData = new byte[this.Data.Length + 2];
				crcData[0] = Convert.ToByte(this.Function);
				crcData[1] = this.Length;
				int dataIndex = 0;
				for (int i = 2; i < 2 + this.Data.Length; i++)
				{
					crcData[i] = this.Data[dataIndex];
					dataIndex++;
				}
				return crcData;
			}
		}

		/// <summary>
		/// The full frame is Data.Length + 5 bytes, with the CRC bytes in the order stored in CRC;
		/// an outgoing request is six bytes, [1, function, 1, 0, CRC[0], CRC[1]].
		/// </summary>
		public byte[] MessageData
		{
			get
			{
				byte[] message = new byte[this.Data.Length + 5];
				message[0] = this.Address;
				message[1] = Convert.ToByte(this.Function);
				message[2] = this.Length;
				int dataIndex = 0;
				for (int i = 3; i < 3 + this.Data.Length; i++)
				{
					message[i] = this.Data[dataIndex];
					dataIndex++;
				}
				message[message.Length - 2] = this.CRC[0];
				message[message.Length - 1] = this.CRC[1];
				return message;
			}
		}

		public byte Length { get; private set; }

		public byte[] CRC { get; private set; }

		public byte[] RawMessage { get; private set; }

		/// <summary>
		/// Status is never assigned on this path, so it keeps the enum default, InvalidAddress.
		/// </summary>
		private void createOutputMessage(ModBusMessage.Functions function)
		{
			this.Address = ModBusMessage.DefaultAddress;
			this.Function = function;
			this.Length = 1;
			this.Data = new byte[1];
			this.Data[0] = 0;
			ushort value = Crc16.ComputeCrc(this.CRCData);
			// BitConverter uses the machine's byte order (low byte first on little-endian), and
			// the swap puts the high byte first, the order InitializeRecieveMessage expects on the
			// wire.
			this.CRC = BitConverter.GetBytes(value);
			byte b = this.CRC[0];
			this.CRC[0] = this.CRC[1];
			this.CRC[1] = b;
		}

		/// <summary>
		/// The declared length byte, not the array size, decides where data ends and the CRC
		/// begins. A frame shorter than Length + 5 throws during the copy or the CRC read and is
		/// reported as InvalidData or InvalidCRC; extra trailing bytes are ignored.
		/// </summary>
		public bool InitializeRecieveMessage(byte[] rawMessage)
		{
			this.RawMessage = rawMessage;
			if (rawMessage.Length < 5)
			{
				this.Status = ModBusMessage.MessageStatus.InvalidMessageLength;
				return false;
			}
			this.Address = rawMessage[0];
			if (this.Address != ModBusMessage.DefaultAddress)
			{
				this.Status = ModBusMessage.MessageStatus.InvalidAddress;
				return false;
			}
			try
			{
				// Enum.GetName returns null for a byte with no named member, which makes
				// Enum.Parse throw, so undefined function codes end up in the catch.
				this.Function = (ModBusMessage.Functions)Enum.Parse(typeof(ModBusMessage.Functions), Enum.GetName(typeof(ModBusMessage.Functions), rawMessage[1]));
			}
			catch (Exception)
			{
				this.Status = ModBusMessage.MessageStatus.InvalidFunction;
				return false;
			}
			this.Length = rawMessage[2];
			try
			{
				int dataIndex = 0;
				this.Data = new byte[this.Length];
				for (int i = 3; i < this.Length + 3; i++)
				{
					this.Data[dataIndex] = rawMessage[i];
					dataIndex++;
				}
			}
			catch (Exception)
			{
				this.Status = ModBusMessage.MessageStatus.InvalidData;
				return false;
			}
			try
			{
				// The bytes are stored reversed so that BitConverter.ToUInt16 in VerifyCRC reads
				// the first wire byte as the high byte on a little-endian machine.
				this.CRC = new byte[2];
				this.CRC[1] = rawMessage[this.Data.Length + 3];
				this.CRC[0] = rawMessage[this.Data.Length + 4];
			}
			catch (Exception)
			{
				this.Status = ModBusMessage.MessageStatus.InvalidCRC;
				return false;
			}
			return true;
		}

		private bool VerifyCRC()
		{
			try
			{
				ushort computedCrc = Crc16.ComputeCrc(this.CRCData);
				ushort receivedCrc = BitConverter.ToUInt16(this.CRC, 0);
				return computedCrc == receivedCrc;
			}
			catch (Exception)
			{
			}
			return false;
		}

		private bool ExtractData()
		{
			string text = "";
			for (int i = 0; i < this.Data.Length; i++)
			{
				// Each data byte becomes one character, so the payload is single-byte text.
				text += Convert.ToChar(this.Data[i]).ToString();
			}
			switch (this.Function)
			{
			case ModBusMessage.Functions.GetWeight:
			{
				double weight = 0.0;
				int realData = 0;
				string[] fields = text.Split(new char[]
				{
					','
				}, StringSplitOptions.RemoveEmptyEntries);
				// For the payload "12.5,3400", Weight becomes 12.5 and RealData becomes 3400; the
				// weight is parsed with the invariant culture and the count with the current
				// culture.
				if (double.TryParse(fields[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out weight) && int.TryParse(fields[1], out realData))
				{
					this.Weight = weight;
					this.RealData = realData;
					if (!ModBusMessage.ZeroRealDataSaved && weight == 0.0)
					{
						ModBusMessage.ZeroRealData = realData;
						ModBusMessage.ZeroRealDataSaved = true;
					}
					return true;
				}
				return false;
			}
			default:
				// Replies other than GetWeight are accepted only when the payload is exactly the
				// single character '0'.
				return text.Length == 1 && text[0] == '0';
			}
		}

		/// <summary>
		/// Members without a value continue from the previous one: Reset is 21, IsOnline 22,
		/// CalbrationSuccess 34 and SetZero 38.
		/// </summary>
		public enum Functions
		{
			GetWeight = 20,
			Reset,
			IsOnline,
			Error = 24,
			CalibrationStart = 32,
			CalibrationPutWeight = 35,
			CalibrationError = 33,
			CalbrationSuccess,
			GetRealData = 37,
			SetZero
		}

		public enum MessageStatus
		{
			InvalidAddress,
			InvalidFunction,
			InvalidData,
			InvalidCRC,
			InvalidMessageLength,
			Valid
		}
	}
}
