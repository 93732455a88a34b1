using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace PrisaDex.Models
{
	/// <summary>
	/// This class simulates a Keithley KI2182 nano volt meter.
	/// </summary>
	public sealed class Ke2182Simulator
	{
		#region private fields

		/// <summary>
		/// The random number generator.
		/// </summary>
		private static readonly Random Generator = new Random(DateTime.Now.Millisecond);

		/// <summary>
		/// The generator lock.
		/// </summary>
		private static readonly object GeneratorLock = new object();

		/// <summary>
		/// The noise factor.
		/// </summary>
		private const double NoiseFactor = 0.00001;

		/// <summary>
		/// The last measured voltage.
		/// </summary>
		private double measuredVoltage;

		/// <summary>
		/// The measurement voltage range.
		/// </summary>
		private double measureVoltageRange;

		/// <summary>
		/// Determines if the voltage has been forced.
		/// </summary>
		private bool voltageForced;

		#endregion private fields

		#region constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Ke2182Simulator"/> class.
		/// </summary>
		/// <param name="settings">The settings.</param>
		public Ke2182Simulator(Ke2182Settings settings)
		{
			// Assigning the range through the property turns auto range off, so auto range has to
			// be re-enabled after it, not before.
			MeasureVoltageRange = Ke2182Settings.DefaultMeasureVoltageRange;
			MeasureVoltageAutoRangeEnabled = true;

			// The measured voltage to an initial random number
			double v = settings.MeasureVoltageAutoRangeEnabled ? GetRandomDouble(0.1, 100.0) : settings.MeasureVoltageRange;
			// GetRandomDouble returns a random sign, so Abs keeps the start reading positive; e.g.
			// 50 * 0.5 gives 25.
			measuredVoltage = Math.Abs(v * GetRandomDouble(0.1, 0.9));
		}

		#endregion constructors

		#region properties

		/// <summary>
		/// Gets or sets a value indicating whether this simulator is measuring in auto range.
		/// </summary>
		/// <value><c>true</c> if auto range is enabled; otherwise, <c>false</c>.</value>
		public bool MeasureVoltageAutoRangeEnabled { get; set; }

		/// <summary>
		/// Gets or sets the measurement voltage range currently selected.
		/// </summary>
		/// <value>The measurement voltage range currently selected.</value>
		[SuppressMessage("ReSharper", "ValueParameterNotUsed", Justification = "Reviewed")]
		public double MeasureVoltageRange
		{
			get
			{
				if (MeasureVoltageAutoRangeEnabled)
				{
					double r = Ke2182Settings.MeasureVoltageRanges.Last();
					double v = Math.Abs(measuredVoltage);

					if (v < r)
					{
						// Picks the first listed range that covers the reading; readings at or
						// above the last listed range keep the last one.
						r = Ke2182Settings.MeasureVoltageRanges.FirstOrDefault(range => range >= v);
					}

					// The field is updated so the range found here is still returned after auto
					// range is switched off.
					measureVoltageRange = r;
				}

				return measureVoltageRange;
			}

			set
			{
				// An explicit range turns auto range off; the requested value is rounded up to a
				// listed range.
				MeasureVoltageAutoRangeEnabled = false;
				double r = Ke2182Settings.MeasureVoltageRanges.Last();
				double v = Math.Abs(value);

				if (v < r)
				{
					r = Ke2182Settings.MeasureVoltageRanges.FirstOrDefault(range => range >= v);
				}

				measureVoltageRange = r;
			}
		}

		#endregion properties

		#region methods

		/// <summary>
		/// Reads the measured voltage from the volt meter.
		/// </summary>
		/// <param name="timeoutInMs">The timeout in ms.</param>
		/// <returns>The double reading.</returns>
		[SuppressMessage("ReSharper", "UnusedParameter.Global", Justification = "Not used.")]
		public double Read(double timeoutInMs)
		{
			// The timeout is ignored; the reading is available immediately.
			return MeasureVoltage();
		}

		/// <summary>
		/// Forces the specified voltage.
		/// </summary>
		/// <param name="voltage">The voltage.</param>
		public void ForceVoltage(double voltage)
		{
			measuredVoltage = voltage;
			voltageForced = true;
		}

		/// <summary>
		/// Measures the voltage.
		/// </summary>
		/// <returns>The voltage read.</returns>
		private double MeasureVoltage()
		{
			double voltage = this.measuredVoltage;

			// A forced voltage is returned exactly, with no noise; nothing here clears the forced
			// state.
			if (!voltageForced)
			{
				// Noise is at most 0.001% of the reading, with either sign; e.g. 10 V gives noise
				// within ±0.0001 V.
				voltage += GetNoise(this.measuredVoltage * NoiseFactor);
			}

			return voltage;
		}

		/// <summary>
		/// Gets a random double value in the range of min to max.
		/// </summary>
		/// <param name="minValue">The minimum value.</param>
		/// <param name="maxValue">The maximum value.</param>
		/// <returns>
		/// The random double.
		/// </returns>
		private double GetRandomDouble(double minValue = 0.0, double maxValue = 10.0)
		{
			// The bounds are made positive here; the sign is chosen separately, at even odds.
			double minV = Math.Abs(minValue);
			double maxV = Math.Abs(maxValue);

			// The shared Random is not thread-safe, so every draw takes the lock.
			lock (GeneratorLock)
			{
				double value = (Generator.NextDouble() * (maxV - minV)) + minV;
				int sign = Generator.NextDouble() >= 0.5 ? 1 : -1;
				return value * sign;
			}
		}

		/// <summary>
		/// Gets a nose value for the reading.
		/// </summary>
		/// <param name="maxValue">The maximum value.</param>
		/// <returns>The noise.</returns>
		private double GetNoise(double maxValue = (0.005))
		{
			return GetRandomDouble(0.0, maxValue);
		}
		#endregion methods
	}
}
