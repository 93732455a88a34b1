/*
 * Mimics the source meter in memory. Property setters hold the programmed source mode, amplitudes,
 * ranges and protection limit, and Read returns a simulated measurement from that state.
 * Amplitudes are clamped when written, and VoltageProtectionLimit snaps to a fixed set of levels
 * and then re-clamps VoltageAmplitude. While an auto-range flag is on, the matching range getter
 * recomputes the range from the present amplitude; writing a range turns that flag off and snaps
 * the value to a table in Ke2400Settings. The load response is a random value, drawn again
 * whenever the opposite amplitude is written, and each reading adds noise scaled by NoiseFactor.
 */
using System;
using System.Linq;

using MCSPlatformCommon.Drivers;

namespace PrisaDex.Models
{
    public class Ke2400Simulator
    {
        /// <summary>
        /// Relative noise amplitude: a reading of 10 gets noise whose magnitude is below 10 * 0.001
        /// = 0.01.
        /// </summary>
        public const double NoiseFactor = 0.001;
        /// <summary>
        /// Shared by all instances. The seed is only the millisecond part of the current time, so
        /// there are at most 1000 distinct seeds.
        /// </summary>
        protected static readonly Random Generator = new Random(DateTime.Now.Millisecond);

        private readonly Ke2400Settings settings;
        private double voltageAmplitude;
        private double currentAmplitude;
        private double measureVoltageRange;
        private double measureCurrentRange;
        private double sourceVoltageRange;
        private double sourceCurrentRange;
        private double voltageProtectionLimit;
        /// <summary>
        /// Simulated load response: measuredVoltage is reported in current-source mode and
        /// measuredCurrent in voltage-source mode. Both are random and are drawn again when the
        /// opposite amplitude is written.
        /// </summary>
        private double measuredVoltage;
        private double measuredCurrent;
        public Ke2400Simulator(Ke2400Settings settings)
        {
            this.settings = settings;
            OutputEnabled = false;
            Terminals = Terminals.Rear;
            SourceMode = SourceMode.Voltage;
            VoltageAmplitude = 0;
            CurrentAmplitude = 0;
            MeasureFunction = MeasureFunction.Current;
            MeasureVoltageRange = Ke2400Settings.DefaultMeasureVoltageRange;
            MeasureCurrentRange = Ke2400Settings.DefaultMeasureCurrentRange;
            // The range setters above turn auto-range off, so these flags must be set after them
            // for the simulator to start in auto-range.
            MeasureCurrentAutoRangeEnabled = true;
            MeasureVoltageAutoRangeEnabled = true;
            SourceVoltageRange = Ke2400Settings.DefaultSourceVoltageRange;
            SourceCurrentRange = Ke2400Settings.DefaultSourceCurrentRange;
            SourceCurrentAutoRangeEnabled = true;
            SourceVoltageAutoRangeEnabled = true;
            ComplianceVoltage = Ke2400Settings.DefaultComplianceVoltage;
            ComplianceCurrent = Ke2400Settings.DefaultComplianceCurrent;
            // This runs after VoltageAmplitude was set, when the limit field was still 0; clamping
            // 0 against 0 left the amplitude at 0.
            VoltageProtectionLimit = Ke2400Settings.DefaultVoltageProtectionLimit;
            measuredVoltage = GetRandomDouble(5, 20);
            measuredCurrent = GetRandomDouble(0.000001, 1);
        }

        public bool OutputEnabled { get; set; }
        public Terminals Terminals { get; set; }
        public SourceMode SourceMode { get; set; }
        public double VoltageAmplitude
        {
            get => voltageAmplitude;
            set
            {
                // Keeps the sign, so with the 210 limit, 250 becomes 210 and -250 becomes -210. A
                // NaN value makes Math.Sign throw ArithmeticException.
                voltageAmplitude = ClampToLimitHelper(value, VoltageProtectionLimit);
                // A new programmed voltage gets a new random load current, with magnitude between
                // 1e-6 and 1 and a random sign.
                measuredCurrent = GetRandomDouble(0.000001, 1);
            }
        }

        public double CurrentAmplitude
        {
            get => currentAmplitude;
            set
            {
                // Clamped to 1.05 whatever the protection limit is, and a new random load voltage
                // with magnitude 5 to 20 is drawn.
                currentAmplitude = ClampToLimitHelper(value, Ke2400Settings.MaxCurrentAmplitudeMagnitude);
                measuredVoltage = GetRandomDouble(5, 20);
            }
        }

        public MeasureFunction MeasureFunction { get; set; }
        public bool MeasureVoltageAutoRangeEnabled { get; set; }
        public bool MeasureCurrentAutoRangeEnabled { get; set; }
        public double MeasureVoltageRange
        {
            get
            {
                // Auto-range follows the programmed VoltageAmplitude, not a measured value. For 5
                // V, the first table entry at or above 5 is 21; it is cached in the field, so it
                // stays after auto-range is turned off.
                if (MeasureVoltageAutoRangeEnabled)
                {
                    var range = Ke2400Settings.MeasureVoltageRanges.Last();
                    var magnitude = Math.Abs(VoltageAmplitude);
                    if (magnitude < range)
                    {
                        range = Ke2400Settings.MeasureVoltageRanges.FirstOrDefault(r => r >= magnitude);
                    }

                    measureVoltageRange = range;
                }

                return measureVoltageRange;
            }
            set
            {
                // Writing a range fixes it, so auto-range is turned off and the value is rounded
                // up to a supported entry: 3 becomes 21, and anything above 210 becomes 210.
                MeasureVoltageAutoRangeEnabled = false;
                measureVoltageRange = Ke2400Settings.GetMeasureVoltageRangeValue(value);
            }
        }

        public double MeasureCurrentRange
        {
            get
            {
                // The same rule applies to current: 0.0005 A picks 0.00105, and any magnitude of
                // 1.05 or more picks 1.05.
                if (MeasureCurrentAutoRangeEnabled)
                {
                    var range = Ke2400Settings.MeasureCurrentRanges.Last();
                    var magnitude = Math.Abs(CurrentAmplitude);
                    if (magnitude < range)
                    {
                        range = Ke2400Settings.MeasureCurrentRanges.FirstOrDefault(r => r >= magnitude);
                    }

                    measureCurrentRange = range;
                }

                return measureCurrentRange;
            }
            set
            {
                MeasureCurrentAutoRangeEnabled = false;

                measureCurrentRange = Ke2400Settings.GetMeasureCurrentRangeValue(value);
            }
        }

        public bool SourceVoltageAutoRangeEnabled { get; set; }

        public bool SourceCurrentAutoRangeEnabled { get; set; }

        public double SourceVoltageRange
        {
            get
            {
                if (SourceVoltageAutoRangeEnabled)
                {
                    var range = Ke2400Settings.SourceVoltageRanges.Last();
                    var magnitude = Math.Abs(VoltageAmplitude);

                    if (magnitude < range)
                    {
                        range = Ke2400Settings.SourceVoltageRanges.FirstOrDefault(r => r >= magnitude);
                    }

                    sourceVoltageRange = range;
                }

                return sourceVoltageRange;
            }
            set
            {
                SourceVoltageAutoRangeEnabled = false;

                sourceVoltageRange = Ke2400Settings.GetSourceVoltageRangeValue(value);
            }
        }

        public double SourceCurrentRange
        {
            get
            {
                if (SourceCurrentAutoRangeEnabled)
                {
                    var range = Ke2400Settings.SourceCurrentRanges.Last();
                    var magnitude = Math.Abs(CurrentAmplitude);

                    if (magnitude < range)
                    {
                        range = Ke2400Settings.SourceCurrentRanges.FirstOrDefault(r => r >= magnitude);
                    }

                    sourceCurrentRange = range;
                }

                return sourceCurrentRange;
            }
            set
            {
                SourceCurrentAutoRangeEnabled = false;

                sourceCurrentRange = Ke2400Settings.GetSourceCurrentRangeValue(value);
            }
        }

        public double ComplianceVoltage { get; set; }
        public double ComplianceCurrent { get; set; }
        public double VoltageProtectionLimit
        {
            get => voltageProtectionLimit;
            set
            {
                // The sign is ignored. Each band rounds down to its lower edge, so 75 gives 60 and
                // 159 gives 120. Values below 20 round up to 20, exactly 160 stays 160, and
                // anything above 160 gives 210.
                var newValue = Math.Abs(value);

                /* Voltage protection range options: 20/40/60/80/100/120/160/210 V.*/
                switch (newValue)
                {
                    case var n when n < 20:
                    {
                        voltageProtectionLimit = 20;
                        break;
                    }
                    case var n when n < 40 && n >= 20:
                    {
                        voltageProtectionLimit = 20;
                        break;
                    }
                    case var n when n < 60 && n >= 40:
                    {
                        voltageProtectionLimit = 40;
                        break;
                    }
                    case var n when n < 80 && n >= 60:
                    {
                        voltageProtectionLimit = 60;
                        break;
                    }
                    case var n when n < 100 && n >= 80:
                    {
                        voltageProtectionLimit = 80;
                        break;
                    }
                    case var n when n < 120 && n >= 100:
                    {
                        voltageProtectionLimit = 100;
                        break;
                    }
                    case var n when n < 160 && n >= 120:
                    {
                        voltageProtectionLimit = 120;
                        break;
                    }
                    case var n when n == 160:
                    {
                        voltageProtectionLimit = 160;
                        break;
                    }

                    // Reached for values above 160 and for NaN, where every guard is false; NaN
                    // leaves the previous limit unchanged.
                    default:
                    {
                        if (newValue > 160)
                        {
                            voltageProtectionLimit = 210;
                        }

                        break;
                    }
                }

                // Lowering the limit re-clamps the present amplitude through its setter, which
                // also draws a new simulated load current.
                VoltageAmplitude = ClampToLimitHelper(VoltageAmplitude, voltageProtectionLimit);
            }
        }

        /// <summary>
        /// The choice depends on MeasureFunction alone. Inside each branch, the source mode then
        /// decides whether the reading is the programmed amplitude or the random load response.
        /// </summary>
        public double Read(double timeoutInMs)
        {
            switch (MeasureFunction)
            {
                case MeasureFunction.Voltage:
                    return MeasureVoltage();
                case MeasureFunction.Current:
                    return MeasureCurrent();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private static double ClampToLimitHelper(double value, double maxValue)
        {
            // Keeps the sign of value, so a negative overflow clamps to -maxValue: -3 with
            // maxValue 1.05 returns -1.05.
            var sign = Math.Sign(value);

            if (Math.Abs(value) > maxValue)
            {
                value = maxValue * sign;
            }

            return value;
        }

        private double MeasureVoltage()
        {
            // With output off, every reading is 0 in either mode.
            if (!OutputEnabled)
            {
                return 0;
            }

            double voltage;
            switch (SourceMode)
            {
                case SourceMode.Voltage:
                    // When sourcing voltage, the reading is the programmed amplitude plus noise:
                    // 10 V reads 10 plus noise of either sign whose magnitude is below 0.01.
                    voltage = VoltageAmplitude + GetNoise(VoltageAmplitude * NoiseFactor);
                    break;
                case SourceMode.Current:
                    voltage = measuredVoltage + GetNoise(measuredVoltage * NoiseFactor);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return voltage;
        }

        private double MeasureCurrent()
        {
            if (!OutputEnabled)
            {
                return 0;
            }

            double current;
            switch (SourceMode)
            {
                case SourceMode.Voltage:
                    // When sourcing voltage, the measured current is the load response drawn by
                    // the VoltageAmplitude setter.
                    current = measuredCurrent + GetNoise(measuredCurrent * NoiseFactor);
                    break;
                case SourceMode.Current:
                    current = CurrentAmplitude + GetNoise(CurrentAmplitude * NoiseFactor);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return current;
        }

        private double GetRandomDouble(double minValue = 0, double maxValue = 10)
        {
            // Taking absolute values lets a negative bound in, as GetNoise passes for a negative
            // amplitude. For min 5, max 20 and NextDouble 0.4, the value is 5 + 0.4 * 15 = 11,
            // before a random sign is applied.
            var min = Math.Abs(minValue);
            var max = Math.Abs(maxValue);

            var value = Generator.NextDouble() * (max - min) + min;
            var sign = Generator.NextDouble() >= 0.5 ? 1 : -1;

            return value * sign;
        }

        private double GetNoise(double maxValue = 0.005)
        {
            // The noise magnitude lies in [0, |maxValue|) with a random sign, so it can push a
            // reading above or below the nominal value.
            return GetRandomDouble(0, maxValue);
        }
    }
}
