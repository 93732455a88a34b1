/*
 * Holds simulated state for a 622X current source and limits the values written to it. Amplitude
 * is clamped to the DC current limit, a compliance value outside its allowed span is ignored, and
 * range is snapped to an entry of ValidCurrentRanges. With AutoRangeEnabled, reading Range picks
 * the range from the present amplitude, while setting Range turns auto ranging off. Starting
 * values come from the Ke622XSettingsBase constants.
 */
using System;
using System.Linq;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;

namespace PrisaDex.Models
{
    public class Ke622XSimulatorBase
    {
        #region #------------------------- Instance Variables ---------------#

        /// <summary>
        /// Used only to reach the simulator interface settings through SimulatorSettings.
        /// </summary>
        private readonly Ke622XSettingsBase settings;

        private double currentAmplitude;

        private double range;

        private double voltageCompliance;
        #endregion

        public Ke622XSimulatorBase(Ke622XSettingsBase settings)
        {
            this.settings = settings;
            // Assigning Range here also sets AutoRangeEnabled to false, so a new simulator starts
            // with manual ranging.
            this.Range = Ke622XSettingsBase.DefaultRange;
            this.VoltageCompliance = Ke622XSettingsBase.DefaultVoltageCompliance;
            this.TriaxInnerShield = Ke622XSettingsBase.DefaultTriaxInnerShield;
        }

        #region #----------------------- Public Methods ---------------------#

        public bool AutoRangeEnabled { get; set; }

        public double CurrentAmplitude
        {
            get
            {
                return this.currentAmplitude;
            }

            set
            {
                // Example: with the 105 mA limit, 0.2 becomes 0.105 and -0.2 becomes -0.105;
                // values inside the limit are stored unchanged.
                this.currentAmplitude = ClampToLimitHelper(value, this.MaxDcCurrent);
            }
        }

        public bool LowToEarthGround { get; set; }

        public double MaxDcCurrent => Ke622XSettingsBase.DcCurrentLimit;

        /// <summary>
        /// Gets the maximum voltage.
        /// </summary>
        public double MaxVoltage => Ke622XSettingsBase.MaxVoltageLimit;

        public bool OutputEnabled { get; set; }

        public double Range
        {
            get
            {
                if (this.AutoRangeEnabled)
                {
                    // Starts at the largest range, which is kept when |amplitude| is not below it.
                    var newRange = Ke622XSettingsBase.ValidCurrentRanges.Last();

                    if (Math.Abs(this.CurrentAmplitude) < newRange)
                    {
                        // Otherwise this takes the first range at or above |amplitude|, e.g. 0.015
                        // picks 2.0 * 10e-3 (0.02). Because the list ascends and |amplitude| is
                        // below the last entry, a match always exists here.
                        newRange = Ke622XSettingsBase.ValidCurrentRanges.FirstOrDefault(r => r >= Math.Abs(this.CurrentAmplitude));
                    }

                    // The getter stores the chosen range, so if auto ranging is later turned off,
                    // the last auto-selected value is kept.
                    this.range = newRange;
                }

                return this.range;
            }

            set
            {
                // Any explicit assignment switches auto ranging off, then snaps the value the same
                // way the getter does.
                this.AutoRangeEnabled = false;
                var newRange = Ke622XSettingsBase.ValidCurrentRanges.Last();
                if (Math.Abs(value) < newRange)
                {
                    newRange = Ke622XSettingsBase.ValidCurrentRanges.FirstOrDefault(r => r >= Math.Abs(value));
                }

                this.range = newRange;
            }
        }

        public TriaxInnerShield TriaxInnerShield { get; set; }

        public double VoltageCompliance
        {
            get
            {
                return this.voltageCompliance;
            }

            set
            {
                // Out-of-span values are ignored rather than clamped: with compliance at 10,
                // setting 200 or 0.05 leaves it at 10.
                if (value < Ke622XSettingsBase.MinVoltageLimit ||
                    value > Ke622XSettingsBase.MaxVoltageLimit)
                {
                    return;
                }

                this.voltageCompliance = value;
            }
        }

        /// <summary>
        /// Casts the first configured interface, which throws InvalidCastException if that entry is
        /// not a SimulatorSettings.
        /// </summary>
        private SimulatorSettings SimulatorSettings => (SimulatorSettings)this.settings.Interfaces[0];
        #endregion

        #region #--------------------------- Helpers ------------------------#

        /// <summary>
        /// This method checks whether the value is below the limit. If so, it
        /// returns the value as is. If not, it returns a value with the same
        /// polarity as the original value, but clamped to the max value.
        /// </summary>
        /// <param name="value">The measured value.</param>
        /// <param name="maxValue">The max value allowed.</param>
        /// <returns>The return value of the function.</returns>
        private static double ClampToLimitHelper(double value, double maxValue)
        {
            // Zero gets sign -1, but its magnitude never exceeds the limit, so it is returned as
            // 0.
            var sign = value > 0 ? 1 : -1;
            if (Math.Abs(value) > maxValue)
            {
                value = maxValue * sign;
            }

            return value;
        }
        #endregion
    }
}
