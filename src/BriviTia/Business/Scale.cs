/*
 * Tracks a scale's latest reading, its tare and its status, and raises PropertyChanged for Weight
 * and Status. Each assignment to Weight marks the scale online, timestamps it, updates CanAddItem
 * and adds the value to a rolling window that WeightIsStable inspects. Tare only changes the net
 * value DisplayWeight and the CanAddItem check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BriviTia.Business
{
	public class Scale : INotifyPropertyChanged
	{
		/// <summary>
		/// With limits of 15 and 30 and precisions of 0.005 and 0.01, a reading of 20 gives 0.01;
		/// negative readings and readings at or above SecondaryLimit give 0.
		/// </summary>
		public double ScalePrecision
		{
			get
			{
				if (this.weight >= 0.0 && this.weight < this.PrimaryLimit)
				{
					return this.PrimaryPrecision;
				}
				if (this.weight >= this.PrimaryLimit && this.weight < this.SecondaryLimit)
				{
					return this.SecondaryPrecision;
				}
				return 0.0;
			}
		}

		public int StabilitySampleCount { get; private set; }

		public double Tare { get; set; }

		public bool CanAddItem { get; set; }

		private double lastRegisterdWeight { get; set; }

		public DateTime LastResponseReceiveTime { get; set; }

		public double Weight
		{
			get
			{
				return this.weight;
			}
			set
			{
				this.weight = value;
				this.Status = Scale.ScaleStatus.Online;
				this.LastResponseReceiveTime = DateTime.Now;
				// A negative net weight blocks adding. Adding is allowed again only after the
				// reading moves by at least the current precision from the previous reading; when
				// the precision is 0, any reading allows it again.
				if (this.weight - this.Tare < 0.0)
				{
					this.CanAddItem = false;
				}
				else if (!this.CanAddItem && Math.Abs(this.lastRegisterdWeight - this.weight) >= this.ScalePrecision)
				{
					this.CanAddItem = true;
				}
				this.lastRegisterdWeight = this.weight;
				// The window holds at most StabilitySampleCount readings and drops the oldest
				// first; the same lock guards the reads in WeightIsStable.
				lock (this.stabilityQueue)
				{
					this.stabilityQueue.Enqueue(this.weight);
					if (this.stabilityQueue.Count > this.StabilitySampleCount)
					{
						this.stabilityQueue.Dequeue();
					}
				}
				this.OnPropertyChanged(Scale.NotificationProperties.Weight.ToString());
			}
		}

		public Scale.ScaleStatus Status
		{
			get
			{
				return this.scaleStatus;
			}
			set
			{
				if (value != this.scaleStatus)
				{
					this.scaleStatus = value;
					this.OnPropertyChanged(Scale.NotificationProperties.Status.ToString());
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string name)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

		public bool WeightIsValid
		{
			get
			{
				return this.scaleStatus == Scale.ScaleStatus.Online;
			}
		}

		/// <summary>
		/// The weight counts as stable only when the window is full and every sample exactly equals
		/// the first, so any change within the last StabilitySampleCount readings reports unstable.
		/// </summary>
		public bool WeightIsStable
		{
			get
			{
				bool stable = true;
				lock (this.stabilityQueue)
				{
					if (this.stabilityQueue.Count < this.StabilitySampleCount)
					{
						stable = false;
					}
					else if (this.stabilityQueue.Count == this.StabilitySampleCount)
					{
						double firstSample = this.stabilityQueue.ElementAtOrDefault(0);
						for (int i = 1; i < this.StabilitySampleCount; i++)
						{
							if (firstSample != this.stabilityQueue.ElementAtOrDefault(i))
							{
								stable = false;
								break;
							}
						}
					}
				}
				this.isStable = stable;
				return stable;
			}
		}

		public double DisplayWeight
		{
			get
			{
				return this.Weight - this.Tare;
			}
		}

		public Scale(int stabilitySampleCount, double primaryLimit, double primaryPrecision, double secondaryLimit, double secondaryPrecision)
		{
			// Starting the weight at -1 keeps ScalePrecision at 0 until the first reading arrives.
			this.weight = -1.0;
			this.Status = Scale.ScaleStatus.Offline;
			this.CanAddItem = true;
			this.stabilityQueue = new Queue<double>();
			this.StabilitySampleCount = stabilitySampleCount;
			this.PrimaryLimit = primaryLimit;
			this.PrimaryPrecision = primaryPrecision;
			this.SecondaryLimit = secondaryLimit;
			this.SecondaryPrecision = secondaryPrecision;
		}

		public bool ApplyTare(double manualTarevalue = 0.0)
		{
			// A manual value of 0 means the current reading is used as the tare; if that reading
			// is also 0, nothing changes and true is returned.
			double tare = (manualTarevalue == 0.0) ? this.weight : manualTarevalue;
			if (tare != 0.0)
			{
				if (this.weight == 0.0)
				{
					this.Tare = tare;
				}
				else
				{
					// With a non-zero reading, taring is refused while the reading is not above
					// the existing tare; for example, a tare of 0.4 and a reading of 0.4 return
					// false.
					if (this.weight <= this.Tare)
					{
						return false;
					}
					this.Tare = tare;
				}
			}
			return true;
		}

		public bool ClearTare()
		{
			if (this.Tare > 0.0)
			{
				double weight = 0.0;
				if (this.DisplayWeight > 0.0)
				{
					weight = this.weight;
				}
				else
				{
					weight = 0.0;
				}
				this.Tare = 0.0;
				// This goes through the Weight setter, so it raises the notifications, adds a
				// stability sample and refreshes the status and timestamp. A negative net reading,
				// such as 0.3 under a tare of 0.5, is replaced by 0.
				this.Weight = weight;
			}
			return true;
		}

		private double weight;

		private double PrimaryLimit;

		private double PrimaryPrecision;

		private double SecondaryLimit;

		private double SecondaryPrecision;

		private Queue<double> stabilityQueue;

		private bool isStable;

		private Scale.ScaleStatus scaleStatus;

		public enum ScaleStatus
		{
			Online,
			OverWeight,
			UnderWeight,
			AutoZeroWeightExceededLimit,
			Offline,
			ErrorGeneral,
			ConnectionFailed,
			Reseting,
			SettingZero,
			CalibrationAwaitingWeight,
			CalibrationSucceeded,
			CalibrationFailed
		}

		public enum NotificationProperties
		{
			Weight,
			Status
		}
	}
}
