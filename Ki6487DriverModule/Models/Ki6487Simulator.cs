/*
 * Simulates KI6487 readings with random values. The current range is either picked automatically
 * from the last simulated amplitude or fixed to a table entry through GetClosestDesiredRangeValue.
 * Read draws a new amplitude within that range, adds noise, and returns either the current or
 * VoltageAmplitude divided by it. One static generator supplies the randomness for every instance.
 */
namespace PrisaDex.Models
{
	using System;
	using System.Linq;
	using MCSPlatformCommon.Drivers;
	using MCSPlatformCommon.Settings;

	public class Ki6487Simulator
	{
		/// <summary>
		/// Seeded from the millisecond of the current time, so the seed is one of 1000 values; all
		/// instances share it.
		/// </summary>
		private static readonly Random Generator = new Random(DateTime.Now.Millisecond);
		private readonly Ki6487Settings settings;
		private double currentMeasurementRange;

		public Ki6487Simulator(Ki6487Settings settings)
		{
			this.settings = settings;
			this.MeasureFunction = MeasureFunction.Current;
			this.CurrentMeasurementAutoRangeEnabled = true;
		}

		public bool CurrentMeasurementAutoRangeEnabled { get; set; }

		public double CurrentMeasurementAutoRangeLowerLimit { get; set; }

		public double CurrentMeasurementAutoRangeUpperLimit { get; set; }

		public double CurrentMeasurementRange
		{
			get
			{ 
				// In auto range the getter recomputes and stores the range from the absolute
				// MeasuredAmplitude. Below 0.02 it takes the smallest table entry that covers the
				// amplitude, so -0.0015 gives 0.002; otherwise it uses 0.02.
				if (this.CurrentMeasurementAutoRangeEnabled)
				{
					var autoRangeValue = Ki6487Settings.CurrentMeasurementRanges.First();
					var measuredAbsoluteValue = Math.Abs(this.MeasuredAmplitude);
					if (measuredAbsoluteValue < autoRangeValue)
					{
						autoRangeValue = Ki6487Settings.GetClosestDesiredRangeValue(measuredAbsoluteValue);
					}

					this.currentMeasurementRange = autoRangeValue;
				}
				
				return this.currentMeasurementRange;
			}
			set
			{
				// double.Equals treats NaN as equal to NaN, unlike ==, so NaN switches to auto
				// range and leaves the stored range untouched. Any other value is snapped to the
				// table, and a fresh amplitude is drawn inside the new range.
				if (value.Equals(double.NaN))
				{
					this.CurrentMeasurementAutoRangeEnabled = true;
					return;
				}
				
				this.CurrentMeasurementAutoRangeEnabled = false;
				this.currentMeasurementRange = Ki6487Settings.GetClosestDesiredRangeValue(value);
				this.MeasuredAmplitude = this.GetNewMeasuredAmplitude();
			}
		}

		public int DigitalFilterCount { get; set; }

		public bool DigitalFilterEnabled { get; set; }

		public DigitalFilterType DigitalFilterType { get; set; }

		public bool EnableAnalogFilterDamping { get; set; }

		public bool InterlockEnabled { get; set; }

		public double MeasuredAmplitude { get; set; }

		public MeasureFunction MeasureFunction { get; set; }

		public bool MedianFilterEnabled { get; set; }

		public int MedianFilterRank { get; set; }
		public bool OutputEnabled { get; set; }

		public double VoltageAmplitude { get; set; }

		public double VoltageSourceCurrentLimit { get; set; }
		public double VoltageSourceRange { get; set; }

		public bool ZeroCheckEnabled { get; set; }

		public bool ZeroCorrectionEnabled { get; set; }

		private SimulatorSettings SimulatorSettings => (SimulatorSettings)this.settings.Interfaces[0];

		public double Read()
		{
			this.MeasuredAmplitude = this.GetNewMeasuredAmplitude();
			// The noise is at most 0.1% of the amplitude and carries its own random sign.
			var current = this.MeasuredAmplitude + this.GetNoise(this.MeasuredAmplitude * 0.001);
			if (this.MeasureFunction == MeasureFunction.Current)
			{
				return current;
			}

			// Guards the division: with the output off or a zero current the result is 0.
			if (!this.OutputEnabled || current == 0.0)
			{
				return 0.0;
			}

			return this.VoltageAmplitude / current;
		}

		private double GetNewMeasuredAmplitude()
		{
			return this.GetRandomDouble(0.0, this.CurrentMeasurementAutoRangeEnabled ? Ki6487Settings.CurrentMeasurementRanges.First() : this.CurrentMeasurementRange);
		}

		private double GetNoise(double maxValue = 0.005)
		{
			return this.GetRandomDouble(0.0, maxValue);
		}

		private double GetRandomDouble(double minValue = 0.0, double maxValue = 10.0)
		{
			var absoluteMinValue = Math.Abs(minValue);
			var absoluteMaxValue = Math.Abs(maxValue);

			// The magnitude is uniform between |min| and |max| and the sign is random, so
			// GetRandomDouble(0, 0.02) lies in (-0.02, 0.02).
			var randomDouble = (Generator.NextDouble() * (absoluteMaxValue - absoluteMinValue)) + absoluteMinValue;
			
			// Flip sign of result
			var sign = Generator.NextDouble() >= 0.5 ? 1 : -1;
			return randomDouble * sign;
		}
	}
}
