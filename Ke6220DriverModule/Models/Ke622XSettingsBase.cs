using System;
using System.Linq;
using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Newtonsoft.Json;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Ivi.Visa;
using Prism.Ioc;
using Prism.Regions;

namespace PrisaDex.Models
{
    /// <summary>
    /// Settings for the Ke622X current source drivers. Every property declared here is also copied
    /// in Copy and compared in Equals, so a new property must be added to both, or copies lose it
    /// and settings that differ only in it compare equal.
    /// </summary>
    public class Ke622XSettingsBase : DeviceSettings
    {
        #region #------------------------- Constants ------------------------#

        public const string HelpContextString = "Ke622XDriverSettings.html";

        /// <summary>
        /// The lower limit of the valid AC current given a set AC current range. The default
        /// value is 2 pA.
        /// </summary>
        public const double AcCurrentFloor = 2.0e-12;

        /// <summary>
        /// The upper limit of the valid DC current. The value is 105 mAmps.
        /// </summary>
        public const double DcCurrentLimit = 1.05 * 10e-2;

        /// <summary>
        /// The valid values for the current range.
        /// </summary>
        public static readonly double[] ValidCurrentRanges =
        {
            2.0 * 10e-10,
            2.0 * 10e-9,
            2.0 * 10e-8,
            2.0 * 10e-7,
            2.0 * 10e-6,
            2.0 * 10e-5,
            2.0 * 10e-4,
            2.0 * 10e-3,
            1.0 * 10e-2
        };

        /// <summary>
        /// The default frequency value.
        /// </summary>
        public const double DefaultFrequency = 1000;

        /// <summary>
        /// The default phase value.
        /// </summary>
        public const double DefaultPhase = 180.0;

        /// <summary>
        /// The default range
        /// </summary>
        public const double DefaultRange = 1.0 * 10e-2;

        /// <summary>
        /// The default Triax Inner Shield value
        /// </summary>
        public const TriaxInnerShield DefaultTriaxInnerShield = TriaxInnerShield.Disabled;

        /// <summary>
        /// The default compliance value.
        /// </summary>
        public const double DefaultVoltageCompliance = 10.0;

        /// <summary>
        /// The maximum frequency value.
        /// </summary>
        public const double MaxFrequencyLimit = 100000;

        /// <summary>
        /// The maximum phase value.
        /// </summary>
        public const double MaxPhase = 360.0;

        /// <summary>
        /// The maximum compliance value.
        /// </summary>
        public const double MaxVoltageLimit = 105.0;

        /// <summary>
        /// The minimum frequency value.
        /// </summary>
        public const double MinFrequencyLimit = 0.001;

        /// <summary>
        /// The minimum phase value.
        /// </summary>
        public const double MinPhase = 0.0;

        /// <summary>
        /// The minimum compliance value.
        /// </summary>
        public const double MinVoltageLimit = 0.1;    
        #endregion

        /// <summary>
        /// Built on the first Validate call and reused after that.
        /// </summary>
        private Ke622XSettingsValidator validator;

        /// <summary>
        /// The defaults set here satisfy the validator: 10 V compliance is inside 0.1 to 105 V,
        /// 1000 Hz is inside 0.001 to 100000 Hz, 180 degrees is inside 0 to 360, and a 0.1 A range
        /// is inside ±0.105 A.
        /// </summary>
        public Ke622XSettingsBase()
        {
            // This reads CommunicationLoggerName, so the interfaces receive whatever value it
            // holds when this constructor runs.
            this.SetupDefaultCommunicationInterfaces();

            // DefaultRange is 1.0 * 10e-2 = 0.1 A, because 10e-2 is 0.1 and not 0.01. It equals
            // the last and largest entry in ValidCurrentRanges.
            this.Range = DefaultRange;
            this.VoltageCompliance = DefaultVoltageCompliance;
            this.Frequency = DefaultFrequency;
            this.Phase = DefaultPhase;
            this.TriaxInnerShield = DefaultTriaxInnerShield;
        }

        #region #---------------------- Apply settings ----------------------#

        /// <summary>
        /// Each Apply* flag controls whether the validator checks its paired value. Frequency and
        /// Phase are the exceptions: they are checked whatever their flags say.
        /// </summary>
        [DataMember]
        public bool ApplyOutputEnabled { get; set; }

        [DataMember]
        public bool OutputEnabled { get; set; }

        [DataMember]
        public bool ApplyAutoRangeEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the apply current amplitude.
        /// </summary>
        [DataMember]
        public bool ApplyCurrentAmplitude { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the apply current dc offset.
        /// </summary>
        [DataMember]
        public bool ApplyCurrentDcOffset { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the frequency value.
        /// </summary>
        [DataMember]
        public bool ApplyFrequency { get; set; }

        [DataMember]
        public bool ApplyLowToEarthGround { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the phase value.
        /// </summary>
        [DataMember]
        public bool ApplyPhase { get; set; }

        [DataMember]
        public bool ApplyRange { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the shape value.
        /// </summary>
        [DataMember]
        public bool ApplyShape { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the ac value mode value.
        /// </summary>
        [DataMember]
        public bool ApplyAcValueMode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the Triax Inner Shield
        /// </summary>
        [DataMember]
        public bool ApplyTriaxInnerShield { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the voltage compliance value.
        /// </summary>
        [DataMember]
        public bool ApplyVoltageCompliance { get; set; }

        [DataMember]
        public bool AutoRangeEnabled { get; set; }

        /// <summary>
        /// Gets or sets the current amplitude value.
        /// </summary>
        [DataMember]
        public double CurrentAmplitude { get; set; }

        /// <summary>
        /// Gets or sets the dc offset amplitude value.
        /// </summary>
        [DataMember]
        public double CurrentDcOffset { get; set; }

        [DataMember]
        public bool ApplyCurrentAmplitudeAtFinish { get; set; }

        [DataMember]
        public double CurrentAmplitudeAtFinish { get; set; }

        [DataMember]
        public bool ApplyOutputEnabledAtFinish { get; set; }

        [DataMember]
        public bool OutputEnabledAtFinish { get; set; }
        #endregion

        public override DriverCategory DriverCategory => DriverCategory.Stimulus;

        public override string HelpTarget => "Ke6220DriverModule";

        public override string HelpContext => HelpContextString;

        #region #-------------------------- Settings -------------------------#

        /// <summary>
        /// Gets or sets the frequency value.
        /// </summary>
        [DataMember]
        public double Frequency { get; set; }

        [DataMember]
        public bool LowToEarthGround { get; set; }

        /// <summary>
        /// Gets or sets the phase value.
        /// </summary>
        [DataMember]
        public double Phase { get; set; }

        /// <summary>
        /// Validation only requires this to lie within ±0.105 A. It does not have to be one of the
        /// ValidCurrentRanges entries.
        /// </summary>
        [DataMember]
        public double Range { get; set; }

        [DataMember]
        public SourceShape Shape { get; set; }

        /// <summary>
        /// Serialized through AcValueModeJsonConverter instead of the default enum handling.
        /// </summary>
        [DataMember]
        [JsonConverter(typeof(AcValueModeJsonConverter))]
        public AcValueMode AcValueMode { get; set; }

        /// <summary>
        /// Unlike its neighbours this has no DataMember, yet Copy carries it over and Equals
        /// compares it.
        /// </summary>
        public bool SupportsAc { get; set; }

        [DataMember]
        public TriaxInnerShield TriaxInnerShield { get; set; }

        [DataMember]
        public double VoltageCompliance { get; set; }

        #endregion

        #region #--------------------- Public Methods ------------------------#

        /// <summary>
        /// The cast assumes base.Copy returns an instance of this class and throws
        /// InvalidCastException otherwise. After the cast, every property of this class is assigned
        /// explicitly.
        /// </summary>
        public override DeviceSettings Copy()
        {
            // Create the base class shallow copy.
            var settings = (Ke622XSettingsBase)base.Copy();

            // Create instance variables using value or structure assignment
            settings.SupportsAc = this.SupportsAc;

            settings.CurrentAmplitude = this.CurrentAmplitude;
            settings.ApplyCurrentAmplitude = this.ApplyCurrentAmplitude;
            settings.CurrentDcOffset = this.CurrentDcOffset;
            settings.ApplyCurrentDcOffset = this.ApplyCurrentDcOffset;
            settings.VoltageCompliance = this.VoltageCompliance;
            settings.ApplyVoltageCompliance = this.ApplyVoltageCompliance;
            settings.TriaxInnerShield = this.TriaxInnerShield;
            settings.ApplyTriaxInnerShield = this.ApplyTriaxInnerShield;
            settings.LowToEarthGround = this.LowToEarthGround;
            settings.ApplyLowToEarthGround = this.ApplyLowToEarthGround;
            settings.AutoRangeEnabled = this.AutoRangeEnabled;
            settings.ApplyAutoRangeEnabled = this.ApplyAutoRangeEnabled;
            settings.Range = this.Range;
            settings.ApplyRange = this.ApplyRange;
            settings.Shape = this.Shape;
            settings.ApplyShape = this.ApplyShape;
            settings.AcValueMode = this.AcValueMode;
            settings.ApplyAcValueMode = this.ApplyAcValueMode;
            settings.Frequency = this.Frequency;
            settings.ApplyFrequency = this.ApplyFrequency;
            settings.Phase = this.Phase;
            settings.ApplyPhase = this.ApplyPhase;
            settings.OutputEnabled = this.OutputEnabled;
            settings.ApplyOutputEnabled = this.ApplyOutputEnabled;
            settings.OutputEnabledAtFinish = this.OutputEnabledAtFinish;
            settings.ApplyOutputEnabledAtFinish = this.ApplyOutputEnabledAtFinish;
            settings.CurrentAmplitudeAtFinish = this.CurrentAmplitudeAtFinish;
            settings.ApplyCurrentAmplitudeAtFinish = this.ApplyCurrentAmplitudeAtFinish;
            return settings;
        }

        /// <summary>
        /// Null, or an object that is not a Ke622XSettingsBase, is never equal. Doubles are
        /// compared through MathHelper.AreEqual, while flags and enums must match exactly.
        /// </summary>
        public override bool Equals(object other)
        {
            var settings = other as Ke622XSettingsBase;
            if (settings == null)
            {
                return false;
            }

            return base.Equals(other) &&
                   this.SupportsAc == settings.SupportsAc &&
                   MathHelper.AreEqual(this.CurrentAmplitude, settings.CurrentAmplitude) &&
                   this.ApplyCurrentAmplitude == settings.ApplyCurrentAmplitude &&
                   MathHelper.AreEqual(this.CurrentDcOffset, settings.CurrentDcOffset) &&
                   this.ApplyCurrentDcOffset == settings.ApplyCurrentDcOffset &&
                   MathHelper.AreEqual(this.VoltageCompliance, settings.VoltageCompliance) &&
                   this.ApplyVoltageCompliance == settings.ApplyVoltageCompliance &&
                   this.TriaxInnerShield == settings.TriaxInnerShield &&
                   this.ApplyTriaxInnerShield == settings.ApplyTriaxInnerShield &&
                   this.LowToEarthGround == settings.LowToEarthGround &&
                   this.ApplyLowToEarthGround == settings.ApplyLowToEarthGround &&
                   this.AutoRangeEnabled == settings.AutoRangeEnabled &&
                   this.ApplyAutoRangeEnabled == settings.ApplyAutoRangeEnabled &&
                   MathHelper.AreEqual(this.Range, settings.Range) &&
                   this.ApplyRange == settings.ApplyRange &&
                   this.Shape == settings.Shape &&
                   this.ApplyShape == settings.ApplyShape &&
                   this.AcValueMode == settings.AcValueMode &&
                   this.ApplyAcValueMode == settings.ApplyAcValueMode &&
                   MathHelper.AreEqual(this.Frequency, settings.Frequency) &&
                   this.ApplyFrequency == settings.ApplyFrequency &&
                   MathHelper.AreEqual(this.Phase, settings.Phase) &&
                   this.ApplyPhase == settings.ApplyPhase &&
                   this.ApplyOutputEnabled == settings.ApplyOutputEnabled &&
                   this.OutputEnabled == settings.OutputEnabled &&
                   this.ApplyOutputEnabledAtFinish == settings.ApplyOutputEnabledAtFinish &&
                   this.OutputEnabledAtFinish == settings.OutputEnabledAtFinish &&
                   this.ApplyCurrentAmplitudeAtFinish == settings.ApplyCurrentAmplitudeAtFinish &&
                   MathHelper.AreEqual(this.CurrentAmplitudeAtFinish, settings.CurrentAmplitudeAtFinish);
        }

        /// <summary>
        /// Only the base hash is used. Equals also requires base.Equals, so equal settings still
        /// hash alike as long as the base pair agrees. Fields added in this class therefore need
        /// not enter the hash.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Shows the device settings window.
        /// </summary>
        /// <param name="regionManager">The region manager.</param>
        /// <param name="deviceSettings">The device settings.</param>
        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            // The logger is resolved from the global container on every call instead of being
            // injected.
            var logger = ContainerLocator.Container.Resolve<ILoggerFacade>();
            logger.Log($"Show settings for {this.Name} driver", PrisaDex.MLInfrastructure.Enums.Category.Debug);

            // This passes the deviceSettings argument, not this instance, under the key
            // "DeviceSettings", so the target view must look up that exact key.
            var navigationParameters = new NavigationParameters { { "DeviceSettings", deviceSettings } };
            // Region and view are named by strings, so a rename on either side only fails when
            // navigation runs, not at compile time.
            regionManager.RequestNavigate("DeviceSettingsTabRegion", "Ke622XSettingsView", NavigationUtility.Callback, navigationParameters);
        }

        #endregion

        #region #------------------------- Virtual ---------------------------#

        /// <summary>
        /// This always returns the base type. A subclass that needs its own type from this factory
        /// has to override it.
        /// </summary>
        protected override DeviceSettings CreateNewSettings()
        {
            return new Ke622XSettingsBase();
        }

        protected override ValidationResult Validate()
        {
            if (this.validator == null)
            {
                this.validator = new Ke622XSettingsValidator();
            }

            return this.validator.Validate(this);
        }

        #endregion

        private void SetupDefaultCommunicationInterfaces()
        {
            // TCP/IP socket on port 7777 with a 15 s timeout. The logger name is assigned once
            // here, so later changes to CommunicationLoggerName do not reach this object through
            // this code.
            var tcpipSocketSettings = new TcpipSocketSettings
            {
                Port = 7777,
                CommunicationLoggerName = this.CommunicationLoggerName,
                DisableTerminationSettingsChanges = true,
                TimeoutInMilliseconds = 15000
            };

            // The native variant is constructed from the same TCP/IP settings object.
            var nativeTcpipSocketSettings = new NativeTcpipSocketSettings(tcpipSocketSettings);

            // 9600 baud, 8 data bits, no parity, and StopBits left at the enum's zero value.
            // Serial line settings are locked against edits, but termination settings stay
            // editable here, unlike on TCP/IP and GPIB.
            var serialSettings = new SerialSettings
            {
                Port = "ASRL3",
                BaudRate = 9600,
                TimeoutInMilliseconds = 15000,
                StopBits = default(SerialStopBitsMode),
                DataBits = 8,
                Parity = SerialParity.None,
                CommunicationLoggerName = this.CommunicationLoggerName,
                DisableSerialSettingsChanges = true,
                DisableTerminationSettingsChanges = false,
                RecoveryTimeInMilliseconds = 5
            };

            var nativeSerialSettings = new NativeSerialSettings(serialSettings);

            // GPIB board 0, address 12. Its 10 s timeout is shorter than the 15 s used by serial
            // and TCP/IP.
            var gpibSettings = new GpibSettings
            {
                Board = 0,
                Address = 12,
                TimeoutInMilliseconds = 10000,
                CommunicationLoggerName = this.CommunicationLoggerName,
                DisableTerminationSettingsChanges = true
            };

            // The Add order sets the default interface. CurrentInterface takes the Name of the
            // first entry, which is the native serial interface, so reordering these calls changes
            // what a new settings object starts with.
            this.SupportedInterfaces.Add(nativeSerialSettings);
            this.SupportedInterfaces.Add(nativeTcpipSocketSettings);
            this.SupportedInterfaces.Add(serialSettings);
            this.SupportedInterfaces.Add(tcpipSocketSettings);
            this.SupportedInterfaces.Add(gpibSettings);
            this.CurrentInterface = this.SupportedInterfaces.First().Name;
        }
    }
}
