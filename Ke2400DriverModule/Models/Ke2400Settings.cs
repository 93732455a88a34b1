using System;
using System.Linq;
using System.Runtime.Serialization;
using Ivi.Visa;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Regions;
using SciChart.Core.Extensions;
using FluentValidation.Results;

namespace PrisaDex.Models
{
    /// <summary>
    /// Ke2400 Driver settings
    /// </summary>
    public class Ke2400Settings : DeviceSettings
    {
        /// <summary>
        /// Driver name
        /// </summary>
        public const string DriverName = "KI2400";

        /// <summary>
        /// Help context string that is being used to show context sensitive help
        /// </summary>
        public const string HelpContextString = "KI2400DriverSettings.html";

        /// <summary>
        /// Default source mode
        /// </summary>
        public const SourceMode DefaultSourceMode = SourceMode.Voltage;

        /// <summary>
        /// Default measure function
        /// </summary>
        public const MeasureFunction DefaultMeasureFunction = MeasureFunction.Current;

        /// <summary>
        /// Default terminals configuration
        /// </summary>
        public const Terminals DefaultTerminals = Terminals.Rear;

        /// <summary>
        /// Default voltage range for taking measurements
        /// </summary>
        public const double DefaultMeasureVoltageRange = 21;

        /// <summary>
        /// Default current range for taking measurements
        /// </summary>
        public const double DefaultMeasureCurrentRange = 0.000105;

        /// <summary>
        /// Default voltage source range
        /// </summary>
        public const double DefaultSourceVoltageRange = 21;

        /// <summary>
        /// Default current source range
        /// </summary>
        public const double DefaultSourceCurrentRange = 0.000105;

        /// <summary>
        /// Maximum voltage protection limit magnitude
        /// </summary>
        public const double MaxVoltageProtectionLimitMagnitude = 210;

        /// <summary>
        /// Default voltage protection limit value
        /// </summary>
        public const double DefaultVoltageProtectionLimit = 210;

        /// <summary>
        /// Default compliance current
        /// </summary>
        public const double DefaultComplianceCurrent = 0.000105;

        /// <summary>
        /// Default compliance voltage
        /// </summary>
        public const double DefaultComplianceVoltage = 21;

        /// <summary>
        /// Current magnitudes for measurement ranges that device supports
        /// </summary>
        public static readonly double[] MeasureCurrentRanges = new double[]
        {
            0.00000105,
            0.0000105,
            0.000105,
            0.00105,
            0.0105,
            0.105,
            MaxCurrentAmplitudeMagnitude
        };

        /// <summary>
        /// Voltage magnitudes for measurement ranges that device supports
        /// </summary>
        public static readonly double[] MeasureVoltageRanges = new double[]
        {
            0.21,
            2.1,
            21,
            MaxVoltageProtectionLimitMagnitude
        };

        /// <summary>
        /// Current magnitudes for source ranges that device supports
        /// </summary>
        public static readonly double[] SourceCurrentRanges = new double[]
        {
            0.00000105,
            0.0000105,
            0.000105,
            0.00105,
            0.0105,
            0.105,
            MaxCurrentAmplitudeMagnitude
        };

        /// <summary>
        /// Voltage magnitudes for source ranges that device supports
        /// </summary>
        public static readonly double[] SourceVoltageRanges = new double[]
        {
            0.21,
            2.1,
            21,
            MaxVoltageProtectionLimitMagnitude
        };

        /// <summary>
        /// Max current amplitude magnitude
        /// </summary>
        public const double MaxCurrentAmplitudeMagnitude = 1.05;

        /// <summary>
        /// Max voltage amplitude magnitude
        /// </summary>
        public const double MaxVoltageAmplitudeMagnitude = 210;

        /// <summary>
        /// Min current compliance magnitude
        /// </summary>
        public const double MinCurrentComplianceMagnitude = 1e-9;

        /// <summary>
        /// Max current compliance magnitude
        /// </summary>
        public const double MaxCurrentComplianceMagnitude = 1.05;

        /// <summary>
        /// Min voltage compliance magnitude
        /// </summary>
        public const double MinVoltageComplianceMagnitude = 0.0002;

        /// <summary>
        /// Max voltage compliance magnitude
        /// </summary>
        public const double MaxVoltageComplianceMagnitude = 210;

        /// <summary>
        /// Validator instance
        /// </summary>
        private Ke2400SettingsValidator validator;

        /// <summary>
        /// Default constructor
        /// </summary>
        public Ke2400Settings()
        {
            // DriverName is also a public constant, so code elsewhere can match on it without
            // creating an instance.
            Name = DriverName;
            CommunicationLoggerName = "KI2400CommunicationLogger";
            InstrumentSignature = "KEITHLEY INSTRUMENTS INC.,MODEL 2400";

            // This runs after CommunicationLoggerName is assigned because the interface settings
            // built here copy that name; swapping the two lines would give every default interface
            // the logger name as it stood before the assignment.
            SetupDefaultCommunicationInterfaces();

            SourceMode = DefaultSourceMode;
            MeasureFunction = DefaultMeasureFunction;
            Terminals = DefaultTerminals;

            // NaN in a range property means auto-range, as the AutoRangeEnabled properties test
            // with IsNaN. All four ranges therefore start in auto-range rather than at the
            // Default*Range constants.
            MeasureCurrentRange = double.NaN;
            MeasureVoltageRange = double.NaN;

            SourceCurrentRange = double.NaN;
            SourceVoltageRange = double.NaN;

            ComplianceCurrent = DefaultComplianceCurrent;
            ComplianceVoltage = DefaultComplianceVoltage;

            VoltageProtectionLimit = DefaultVoltageProtectionLimit;
        }

        /// <summary>
        /// Source mode
        /// </summary>
        [DataMember]
        public bool ApplySourceMode { get; set; }

        /// <summary>
        /// Measure function
        /// </summary>
        [DataMember]
        public bool ApplyMeasureFunction { get; set; }

        /// <summary>
        /// Terminals
        /// </summary>
        [DataMember]
        public bool ApplyTerminals { get; set; }

        /// <summary>
        /// Output enabled configuration
        /// </summary>
        [DataMember]
        public bool ApplyOutputEnabled { get; set; }

        /// <summary>
        /// Current range of measurement
        /// </summary>
        [DataMember]
        public bool ApplyMeasureCurrentRange { get; set; }

        /// <summary>
        /// Current source range
        /// </summary>
        [DataMember]
        public bool ApplySourceCurrentRange { get; set; }

        /// <summary>
        /// Current amplitude
        /// </summary>
        [DataMember]
        public bool ApplyCurrentAmplitude { get; set; }

        /// <summary>
        /// Compliance current
        /// </summary>
        [DataMember]
        public bool ApplyComplianceCurrent { get; set; }

        /// <summary>
        /// Voltage range of measurement
        /// </summary>
        [DataMember]
        public bool ApplyMeasureVoltageRange { get; set; }

        /// <summary>
        /// Voltage source range
        /// </summary>
        [DataMember]
        public bool ApplySourceVoltageRange { get; set; }

        /// <summary>
        /// Voltage amplitude
        /// </summary>
        [DataMember]
        public bool ApplyVoltageAmplitude { get; set; }

        /// <summary>
        /// Compliance voltage
        /// </summary>
        [DataMember]
        public bool ApplyComplianceVoltage { get; set; }
        
        /// <summary>
        /// Voltage protection limit
        /// </summary>
        [DataMember]
        public bool ApplyVoltageProtectionLimit { get; set; }

        /// <summary>
        /// Source mode
        /// </summary>
        [DataMember]
        public SourceMode SourceMode { get; set; }

        /// <summary>
        /// Measure function
        /// </summary>
        [DataMember]
        public MeasureFunction MeasureFunction { get; set; }

        /// <summary>
        /// Determines whether to source instrument term from front or rear
        /// </summary>
        [DataMember]
        public Terminals Terminals { get; set; }

        /// <summary>
        /// Output enabled switch
        /// </summary>
        [DataMember]
        public bool OutputEnabled { get; set; }

        /// <summary>
        /// Current range used in current measurements
        /// </summary>
        [DataMember]
        public double MeasureCurrentRange { get; set; }

        /// <summary>
        /// Current range used in current sourcing
        /// </summary>
        [DataMember]
        public double SourceCurrentRange { get; set; }

        /// <summary>
        /// Current amplitude
        /// </summary>
        [DataMember]
        public double CurrentAmplitude { get; set; }

        /// <summary>
        /// Compliance current used in current sourcing
        /// </summary>
        [DataMember]
        public double ComplianceCurrent { get; set; }

        /// <summary>
        /// Voltage range used in voltage measurements
        /// </summary>
        [DataMember]
        public double MeasureVoltageRange { get; set; }

        /// <summary>
        /// Voltage range used in voltage sourcing
        /// </summary>
        [DataMember]
        public double SourceVoltageRange { get; set; }

        /// <summary>
        /// Voltage amplitude
        /// </summary>
        [DataMember]
        public double VoltageAmplitude { get; set; }

        /// <summary>
        /// Compliance voltage used in voltage sourcing
        /// </summary>
        [DataMember]
        public double ComplianceVoltage { get; set; }

        /// <summary>
        /// Voltage protection limit
        /// </summary>
        [DataMember]
        public double VoltageProtectionLimit { get; set; }

        /// <summary>
        /// Describes whether the measuring current auto-range is used
        /// </summary>
        public bool MeasureCurrentAutoRangeEnabled => MeasureCurrentRange.IsNaN();

        /// <summary>
        /// Describes whether the measuring voltage auto-range is used
        /// </summary>
        public bool MeasureVoltageAutoRangeEnabled => MeasureVoltageRange.IsNaN();

        /// <summary>
        /// Describes whether the current source auto-range is enabled
        /// </summary>
        public bool SourceCurrentAutoRangeEnabled => SourceCurrentRange.IsNaN();
        
        /// <summary>
        /// Describes whether the voltage source auto-range is enabled
        /// </summary>
        public bool SourceVoltageAutoRangeEnabled => SourceVoltageRange.IsNaN();

        /// <summary>
        /// Gets setting's type
        /// </summary>
        public override DriverCategory DriverCategory => DriverCategory.SourceMeter;

        /// <summary>
        /// Gets help target
        /// </summary>
        public override string HelpTarget => "Ke2400DriverModule";

        /// <summary>
        /// Gets help context string
        /// </summary>
        public override string HelpContext => HelpContextString;

        /// <summary>
        /// Gets source voltage range value by voltage's magnitude
        /// </summary>
        /// <param name="voltage">Voltage</param>
        /// <returns>Voltage range</returns>
        public static double GetSourceVoltageRangeValue(double voltage)
        {
            // Start with the largest supported range. That value is returned when the magnitude is
            // at or above it, and also for NaN, because NaN < range is false.
            var range = SourceVoltageRanges.Last();
            var magnitude = Math.Abs(voltage);

            // Below the largest range, pick the smallest range that still covers the magnitude.
            // This relies on SourceVoltageRanges being sorted ascending. Examples: -5 gives 21,
            // 0.21 gives 0.21, and 300 gives 210. A match always exists here because the last
            // entry exceeds the magnitude, so FirstOrDefault never falls back to 0.
            if (magnitude < range)
            {
                range = SourceVoltageRanges.FirstOrDefault(r => r >= magnitude);
            }

            return range;
        }

        /// <summary>
        /// Gets measure voltage range value by voltage's magnitude
        /// </summary>
        /// <param name="voltage">Voltage</param>
        /// <returns>Voltage range</returns>
        public static double GetMeasureVoltageRangeValue(double voltage)
        {
            // Same rule as the source voltage lookup, over MeasureVoltageRanges, which must stay
            // sorted ascending. For example, 1.5 gives 2.1 and 500 gives 210.
            var range = MeasureVoltageRanges.Last();
            var magnitude = Math.Abs(voltage);

            if (magnitude < range)
            {
                range = MeasureVoltageRanges.FirstOrDefault(r => r >= magnitude);
            }

            return range;
        }

        /// <summary>
        /// Gets source current range value by current's magnitude
        /// </summary>
        /// <param name="current">Current</param>
        /// <returns>Current range</returns>
        public static double GetSourceCurrentRangeValue(double current)
        {
            // Same rule over SourceCurrentRanges, which must stay sorted ascending. For example,
            // 0.002 gives 0.0105, and anything at or above 1.05 or NaN gives 1.05.
            var range = SourceCurrentRanges.Last();
            var magnitude = Math.Abs(current);

            if (magnitude < range)
            {
                range = SourceCurrentRanges.FirstOrDefault(r => r >= magnitude);
            }

            return range;
        }

        /// <summary>
        /// Gets measure current range value by current's magnitude
        /// </summary>
        /// <param name="current">Current</param>
        /// <returns>Current range</returns>
        public static double GetMeasureCurrentRangeValue(double current)
        {
            // Same rule over MeasureCurrentRanges, which must stay sorted ascending. For example,
            // -0.00005 gives 0.000105.
            var range = MeasureCurrentRanges.Last();
            var magnitude = Math.Abs(current);

            if (magnitude < range)
            {
                range = MeasureCurrentRanges.FirstOrDefault(r => r >= magnitude);
            }

            return range;
        }

        /// <summary>
        /// Creates a copy of this object
        /// </summary>
        /// <returns>Copy</returns>
        public override DeviceSettings Copy()
        {
            // The cast throws InvalidCastException if base.Copy returns an object that is not a
            // Ke2400Settings. Every value and Apply flag declared in this class must be copied
            // below, or the copy silently keeps the constructor defaults for it.
            var copy = (Ke2400Settings) base.Copy();

            // Keep this list in step with the DataMember properties and with Equals, so that a
            // copy compares equal to its source.
            copy.SourceMode = SourceMode;
            copy.ApplySourceMode = ApplySourceMode;
            copy.MeasureFunction = MeasureFunction;
            copy.ApplyMeasureFunction = ApplyMeasureFunction;
            copy.Terminals = Terminals;
            copy.ApplyTerminals = ApplyTerminals;
            copy.OutputEnabled = OutputEnabled;
            copy.ApplyOutputEnabled = ApplyOutputEnabled;
            copy.MeasureCurrentRange = MeasureCurrentRange;
            copy.ApplyMeasureCurrentRange = ApplyMeasureCurrentRange;
            copy.SourceCurrentRange = SourceCurrentRange;
            copy.ApplySourceCurrentRange = ApplySourceCurrentRange;
            copy.CurrentAmplitude = CurrentAmplitude;
            copy.ApplyCurrentAmplitude = ApplyCurrentAmplitude;
            copy.ComplianceCurrent = ComplianceCurrent;
            copy.ApplyComplianceCurrent = ApplyComplianceCurrent;
            copy.MeasureVoltageRange = MeasureVoltageRange;
            copy.ApplyMeasureVoltageRange = ApplyMeasureVoltageRange;
            copy.SourceVoltageRange = SourceVoltageRange;
            copy.ApplySourceVoltageRange = ApplySourceVoltageRange;
            copy.VoltageAmplitude = VoltageAmplitude;
            copy.ApplyVoltageAmplitude = ApplyVoltageAmplitude;
            copy.ComplianceVoltage = ComplianceVoltage;
            copy.ApplyComplianceVoltage = ApplyComplianceVoltage;
            copy.VoltageProtectionLimit = VoltageProtectionLimit;
            copy.ApplyVoltageProtectionLimit = ApplyVoltageProtectionLimit;

            return copy;
        }

        /// <summary>
        /// Checks equality
        /// </summary>
        /// <param name="other">Object to compare with</param>
        /// <returns>True if this instance equals to other one otherwise false</returns>
        public override bool Equals(object other)
        {
            // Anything that is not a Ke2400Settings, including null, is never equal to this
            // instance.
            if (!(other is Ke2400Settings settings))
            {
                return false;
            }

            // Base state is compared first. Doubles go through MathHelper.AreEqual and the
            // remaining fields use ==. Each value is compared together with its Apply flag, so two
            // settings holding the same value differ when only one of them applies it.
            return base.Equals(other) && 
                SourceMode == settings.SourceMode &&
                ApplySourceMode == settings.ApplySourceMode &&
                MeasureFunction == settings.MeasureFunction &&
                ApplyMeasureFunction == settings.ApplyMeasureFunction &&
                Terminals == settings.Terminals &&
                ApplyTerminals == settings.ApplyTerminals &&
                OutputEnabled == settings.OutputEnabled &&
                ApplyOutputEnabled == settings.ApplyOutputEnabled &&
                MathHelper.AreEqual(MeasureCurrentRange, settings.MeasureCurrentRange) &&
                ApplyMeasureCurrentRange == settings.ApplyMeasureCurrentRange &&
                MathHelper.AreEqual(SourceCurrentRange, settings.SourceCurrentRange) &&
                ApplySourceCurrentRange == settings.ApplySourceCurrentRange &&
                MathHelper.AreEqual(CurrentAmplitude, settings.CurrentAmplitude) &&
                ApplyCurrentAmplitude == settings.ApplyCurrentAmplitude &&
                MathHelper.AreEqual(ComplianceCurrent, settings.ComplianceCurrent) &&
                ApplyComplianceCurrent == settings.ApplyComplianceCurrent &&
                MathHelper.AreEqual(MeasureVoltageRange, settings.MeasureVoltageRange) &&
                ApplyMeasureVoltageRange == settings.ApplyMeasureVoltageRange &&
                MathHelper.AreEqual(SourceVoltageRange, settings.SourceVoltageRange) &&
                ApplySourceVoltageRange == settings.ApplySourceVoltageRange &&
                MathHelper.AreEqual(VoltageAmplitude, settings.VoltageAmplitude) &&
                ApplyVoltageAmplitude == settings.ApplyVoltageAmplitude &&
                MathHelper.AreEqual(ComplianceVoltage, settings.ComplianceVoltage) &&
                ApplyComplianceVoltage == settings.ApplyComplianceVoltage &&
                MathHelper.AreEqual(VoltageProtectionLimit, settings.VoltageProtectionLimit) &&
                ApplyVoltageProtectionLimit == settings.ApplyVoltageProtectionLimit;
        }

        /// <summary>
        /// Gets hash code
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode()
        {
            // The hash uses only base state. Objects that differ only in the fields of this class
            // share a hash code, which still agrees with Equals because Equals also requires
            // base.Equals.
            return base.GetHashCode();
        }

        /// <summary>
        /// Shows properties
        /// </summary>
        /// <param name="regionManager">Region manager</param>
        /// <param name="deviceSettings">Device settings</param>
        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            // The logger is resolved from the Prism container on every call rather than injected,
            // so a container must be set up before this runs.
            var loggerFacade = ContainerLocator.Container.Resolve<ILoggerFacade>();
            loggerFacade.Log("Show settings for Ke2400 driver", Category.Debug);

            // The settings shown are the ones passed in, not necessarily this instance. They
            // travel under the "DeviceSettings" key, so the receiving view has to read that same
            // key.
            var navigationParameters = new NavigationParameters
            {
                { "DeviceSettings", deviceSettings }
            };

            // The region and view names are plain strings resolved by the region manager, so
            // renaming the view or region means changing them here as well.
            regionManager.RequestNavigate("DeviceSettingsTabRegion", "Ke2400SettingsView", NavigationUtility.Callback, navigationParameters);
        }

        /// <summary>
        /// Creates a new settings object
        /// </summary>
        /// <returns>New object</returns>
        protected override DeviceSettings CreateNewSettings()
        {
            return new Ke2400Settings();
        }

        /// <summary>
        /// Validates settings
        /// </summary>
        /// <returns>Validation result</returns>
        protected override ValidationResult Validate()
        {
            // The validator is created on first use and reused for every later validation of this
            // instance.
            if (validator == null)
            {
                validator = new Ke2400SettingsValidator();
            }

            return validator.Validate(this);
        }

        /// <summary>
        /// Setup default communication interfaces
        /// </summary>
        private void SetupDefaultCommunicationInterfaces()
        {
            // Default GPIB location is board 0, address 12.
            var gpibSettings = new GpibSettings
            {
                Board = 0,
                Address = 12
            };

            // GPIB waits up to 10 seconds per operation, while the serial interface below allows
            // 15 seconds.
            gpibSettings.TimeoutInMilliseconds = 10000;
            gpibSettings.CommunicationLoggerName = CommunicationLoggerName;

            //RS232 settings
            var serialSettings = new SerialSettings()
            {
                Port = "ASRL3",
                BaudRate = 57600,
                TimeoutInMilliseconds = 15000,
                DataBits = 8,
                StopBits = SerialStopBitsMode.One,
                Parity = SerialParity.None,
                CommunicationLoggerName = CommunicationLoggerName,
                DisableSerialSettingsChanges = true,
                RecoveryTimeInMilliseconds = 5
            };

            // The native serial settings are built from the finished serial settings object, so
            // every serial option has to be set before this line.
            NativeSerialSettings nativeSerialSettings = new NativeSerialSettings(serialSettings);

            // The first entry added becomes CurrentInterface below, so the native serial interface
            // is the default. Changing the order of these Add calls changes which interface a new
            // settings object uses.
            SupportedInterfaces.Add(nativeSerialSettings);
            SupportedInterfaces.Add(gpibSettings);
            SupportedInterfaces.Add(serialSettings);

            // First() would throw if SupportedInterfaces were empty, so this must stay after the
            // Add calls.
            CurrentInterface = SupportedInterfaces.First().Name;
        }
    }
}
