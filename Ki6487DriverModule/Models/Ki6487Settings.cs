/*
 * Holds the persisted configuration for a KI6487 driver: each instrument setting is a DataContract
 * member paired with an Apply flag, and the constructor fills defaults and registers five
 * communication interfaces. A NaN CurrentMeasurementRange means auto-ranging, and
 * GetClosestDesiredRangeValue snaps any requested current range onto the descending
 * CurrentMeasurementRanges table. Copy and Equals walk the same list of properties on top of the
 * base class, so a new DataMember has to be added to both, or copies lose it and comparisons
 * ignore it. Validate builds its validator on first use, and ShowProperties navigates to the
 * settings view with the settings passed in.
 */
namespace PrisaDex.Models
{
	using FluentValidation.Results;
	using System.Linq;
	using System.Runtime.Serialization;
	using PrisaDex;
	using PrisaDex.MLInfrastructure;
	using PrisaDex.MLInfrastructure.Enums;
	using PrisaDex.MLInfrastructure.Interfaces;
	using PrisaDex.MLInfrastructure.PrismExtensions;
	using MCSPlatformCommon.Drivers;
	using MCSPlatformCommon.Settings;
	using Prism.Ioc;
	using Prism.Regions;
	using SciChart.Core.Extensions;
	
	/// <summary>
	/// The empty namespace keeps the serialized elements free of an XML namespace.
	/// </summary>
	[DataContract(Namespace = "")]
	public class Ki6487Settings : DeviceSettings
	{
		public const string DriverName = "KI6487";
		public const string HelpContextString = "Ki6487Settings.html";

		/// <summary>
		/// Ordered largest to smallest. GetClosestDesiredRangeValue depends on this descending
		/// order, and the simulator uses the first entry as its top range.
		/// </summary>
		public static readonly double[] CurrentMeasurementRanges = {
																		0.02,
																		0.002,
																		0.0002,
																		2e-5,
																		2e-6,
																		2e-7,
																		2e-8,
																		2e-9
																	};
		
		/// <summary>
		/// Created by Validate on its first call and reused after that.
		/// </summary>
		private Ki6487SettingsValidator validator;

		public Ki6487Settings()
		{
			this.Name = DriverName;
			// Must be set before SetupDefaultCommunicationInterfaces runs, because that method
			// copies this name into the TCP/IP, serial and GPIB settings it creates.
			this.CommunicationLoggerName = "KI6487CommunicationLogger";
			this.SetupDefaultCommunicationInterfaces();
			this.EnableAnalogFilterDamping = true;
			this.DigitalFilterEnabled = false;
			this.DigitalFilterCount = 10;
			this.DigitalFilterType = PrisaDex.DigitalFilterType.Moving;
			this.MeasureFunction = MeasureFunction.Current;
			// NaN selects auto-ranging (see CurrentMeasurementAutoRangeEnabled). The auto-range
			// limits set below default to the first and last table entries, 0.02 and 2e-9.
			this.CurrentMeasurementRange = double.NaN;
			this.VoltageAmplitude = 0.0;
			this.VoltageSourceRangeInVolts = 10.0;
			this.CurrentMeasurementAutoRangeUpperLimit = 20e-3;
			this.CurrentMeasurementAutoRangeLowerLimit = 2e-9;
			this.InterlockEnabled = false;
			this.ZeroCheckEnabled = true;
			this.ZeroCorrectionEnabled = false;
			this.VoltageSourceCurrentLimit = 25e-3;
			this.DisableOnCompliance = false;
			this.MedianFilterEnabled = false;
			this.MedianFilterRank = 1;
			this.ApplyAmplitudeAtFinish = false;
			this.ApplyOutputEnabledAtFinish = false;
			this.OutputEnabledAtFinish = false;
			this.AmplitudeAtFinish = 0.0;
		}

		/// <summary>
		/// The constructor leaves these Apply flags at their default of false, so none of them is
		/// set on a new object.
		/// </summary>
		[DataMember]
		public bool ApplyCurrentMeasurementAutoRangeLowerLimit { get; set; }

		[DataMember]
		public bool ApplyCurrentMeasurementAutoRangeUpperLimit { get; set; }

		[DataMember]
		public bool ApplyCurrentMeasurementRange { get; set; }

		[DataMember]
		public bool ApplyDigitalFilterCount { get; set; }

		[DataMember]
		public bool ApplyDigitalFilterEnabled { get; set; }

		[DataMember]
		public bool ApplyDigitalFilterType { get; set; }

		[DataMember]
		public bool ApplyEnableAnalogFilterDamping { get; set; }

		[DataMember]
		public bool ApplyInterlockEnabled { get; set; }

		[DataMember]
		public bool ApplyMeasureFunction { get; set; }

		[DataMember]
		public bool ApplyMedianFilterEnabled { get; set; }

		[DataMember]
		public bool ApplyMedianFilterRank { get; set; }

		[DataMember]
		public bool ApplyOutputEnabled { get; set; }

		[DataMember]
		public bool ApplyVoltageAmplitude { get; set; }

		[DataMember]
		public bool ApplyVoltageSourceCurrentLimit { get; set; }

		[DataMember]
		public bool ApplyDisableOnCompliance { get; set; }

		[DataMember]
		public bool ApplyVoltageSourceRangeInVolts { get; set; }
		
		[DataMember]
		public bool ApplyZeroCheckEnabled { get; set; }

		[DataMember]
		public bool ApplyZeroCorrectionEnabled { get; set; }

		[DataMember]
		public double CurrentMeasurementAutoRangeLowerLimit { get; set; }

		[DataMember]
		public double CurrentMeasurementAutoRangeUpperLimit { get; set; }

		/// <summary>
		/// NaN marks auto-ranging and any other value is a fixed range. Equals compares it with
		/// MathHelper.AreEqual rather than ==.
		/// </summary>
		[DataMember]
		public double CurrentMeasurementRange { get; set; }

		/// <summary>
		/// Not serialized and derived from CurrentMeasurementRange, so setting that to NaN is the
		/// only way to turn auto-ranging on.
		/// </summary>
		public bool CurrentMeasurementAutoRangeEnabled => this.CurrentMeasurementRange.IsNaN();

		[DataMember]
		public int DigitalFilterCount { get; set; }

		[DataMember]
		public bool DigitalFilterEnabled { get; set; }

		[DataMember]
		public DigitalFilterType DigitalFilterType { get; set; }

		public override DriverCategory DriverCategory => DriverCategory.Source;

		[DataMember]
		public bool EnableAnalogFilterDamping { get; set; }

		public override string HelpContext => HelpContextString;
		
		public override string HelpTarget => "Ki6487DriverModule";
		
		[DataMember]
		public bool InterlockEnabled { get; set; }

		[DataMember]
		public MeasureFunction MeasureFunction { get; set; }

		[DataMember]
		public bool MedianFilterEnabled { get; set; }

		[DataMember]
		public int MedianFilterRank { get; set; }

		[DataMember]
		public bool OutputEnabled { get; set; }

		public bool SupportsAc => false;

		[DataMember]
		public double VoltageAmplitude { get; set; }

		[DataMember]
		public double VoltageSourceCurrentLimit { get; set; }

		[DataMember]
		public bool DisableOnCompliance { get; set; }

		[DataMember]
		public double VoltageSourceRangeInVolts { get; set; }

		[DataMember]
		public bool ZeroCheckEnabled { get; set; }

		[DataMember]
		public bool ZeroCorrectionEnabled { get; set; }

		[DataMember]
		public bool ApplyAmplitudeAtFinish { get; set; }

		[DataMember]
		public bool ApplyOutputEnabledAtFinish { get; set; }

		[DataMember]
		public bool OutputEnabledAtFinish { get; set; }

		[DataMember]
		public double AmplitudeAtFinish { get; set; }

		public static double GetClosestDesiredRangeValue(double desiredRangeValue)
		{
			//CurrentMeasurementRanges are descending, we need to get the smallest value larger than desiredRangeValue
			var range = CurrentMeasurementRanges.LastOrDefault(r=>r>=desiredRangeValue);
			// LastOrDefault returns 0.0 when no table entry is at least desiredRangeValue, which
			// happens when the value is above 0.02 or is NaN, and the largest range is used then.
			// For example, 5e-5 gives 0.0002, 0.05 falls back to 0.02, and 0 or any negative value
			// gives 2e-9.
			if (range == 0.0)
			{
				range = CurrentMeasurementRanges.First();
			}

			return range;
		}

		public override DeviceSettings Copy()
		{
			// The cast throws InvalidCastException unless base.Copy returns a Ki6487Settings;
			// CreateNewSettings below supplies one. The assignments that follow copy each value
			// together with its Apply flag.
			var settings = (Ki6487Settings)base.Copy();
			settings.ZeroCheckEnabled = ZeroCheckEnabled;
			settings.ApplyZeroCheckEnabled = ApplyZeroCheckEnabled;
			settings.EnableAnalogFilterDamping = EnableAnalogFilterDamping;
			settings.ApplyEnableAnalogFilterDamping = ApplyEnableAnalogFilterDamping;
			settings.DigitalFilterEnabled = DigitalFilterEnabled;
			settings.ApplyDigitalFilterEnabled = ApplyDigitalFilterEnabled;
			settings.DigitalFilterCount = DigitalFilterCount;
			settings.ApplyDigitalFilterCount = ApplyDigitalFilterCount;
			settings.DigitalFilterType = DigitalFilterType;
			settings.ApplyDigitalFilterType = ApplyDigitalFilterType;
			settings.MeasureFunction = MeasureFunction;
			settings.ApplyMeasureFunction = ApplyMeasureFunction;
			settings.ZeroCorrectionEnabled = ZeroCorrectionEnabled;
			settings.ApplyZeroCorrectionEnabled = ApplyZeroCorrectionEnabled;
			settings.CurrentMeasurementRange = CurrentMeasurementRange;
			settings.ApplyCurrentMeasurementRange = ApplyCurrentMeasurementRange;
			settings.CurrentMeasurementAutoRangeLowerLimit = CurrentMeasurementAutoRangeLowerLimit;
			settings.ApplyCurrentMeasurementAutoRangeLowerLimit = ApplyCurrentMeasurementAutoRangeLowerLimit;
			settings.CurrentMeasurementAutoRangeUpperLimit = CurrentMeasurementAutoRangeUpperLimit;
			settings.ApplyCurrentMeasurementAutoRangeUpperLimit = ApplyCurrentMeasurementAutoRangeUpperLimit;
			settings.VoltageSourceRangeInVolts = VoltageSourceRangeInVolts;
			settings.ApplyVoltageSourceRangeInVolts = ApplyVoltageSourceRangeInVolts;
			settings.OutputEnabled = OutputEnabled;
			settings.ApplyOutputEnabled = ApplyOutputEnabled;
			settings.VoltageAmplitude = VoltageAmplitude;
			settings.ApplyVoltageAmplitude = ApplyVoltageAmplitude;
			settings.VoltageSourceCurrentLimit = VoltageSourceCurrentLimit;
			settings.ApplyVoltageSourceCurrentLimit = ApplyVoltageSourceCurrentLimit;
			settings.DisableOnCompliance = DisableOnCompliance;
			settings.ApplyDisableOnCompliance = ApplyDisableOnCompliance;
			settings.InterlockEnabled = InterlockEnabled;
			settings.ApplyInterlockEnabled = ApplyInterlockEnabled;
			settings.MedianFilterEnabled = MedianFilterEnabled;
			settings.ApplyMedianFilterEnabled = ApplyMedianFilterEnabled;
			settings.MedianFilterRank = MedianFilterRank;
			settings.ApplyMedianFilterRank = ApplyMedianFilterRank;
			settings.ApplyAmplitudeAtFinish = ApplyAmplitudeAtFinish;
			settings.AmplitudeAtFinish = AmplitudeAtFinish;
			settings.ApplyOutputEnabledAtFinish = ApplyOutputEnabledAtFinish;
			settings.OutputEnabledAtFinish = OutputEnabledAtFinish;	

			return settings;
		}

		public override bool Equals(object other)
		{
			var o = other as Ki6487Settings;
			// A null argument, or one of another type, is never equal.
			if (o == null)
			{
				return false;
			}

			// CurrentMeasurementAutoRangeEnabled is compared as well as the range itself, so two
			// objects differ whenever only one of them holds a NaN range.
			var result = base.Equals(other) &&
			             ZeroCheckEnabled == o.ZeroCheckEnabled &&
			             ApplyZeroCheckEnabled == o.ApplyZeroCheckEnabled &&
			             EnableAnalogFilterDamping == o.EnableAnalogFilterDamping &&
			             ApplyEnableAnalogFilterDamping == o.ApplyEnableAnalogFilterDamping &&
			             DigitalFilterEnabled == o.DigitalFilterEnabled &&
			             ApplyDigitalFilterEnabled == o.ApplyDigitalFilterEnabled &&
			             DigitalFilterCount == o.DigitalFilterCount &&
			             ApplyDigitalFilterCount == o.ApplyDigitalFilterCount &&
			             DigitalFilterType == o.DigitalFilterType &&
			             ApplyDigitalFilterType == o.ApplyDigitalFilterType &&
			             MeasureFunction == o.MeasureFunction &&
			             ApplyMeasureFunction == o.ApplyMeasureFunction &&
			             ZeroCorrectionEnabled == o.ZeroCorrectionEnabled &&
			             ApplyZeroCorrectionEnabled == o.ApplyZeroCorrectionEnabled &&
			             MathHelper.AreEqual(CurrentMeasurementRange, o.CurrentMeasurementRange) &&
			             ApplyCurrentMeasurementRange == o.ApplyCurrentMeasurementRange &&
			             CurrentMeasurementAutoRangeEnabled == o.CurrentMeasurementAutoRangeEnabled &&
			             MathHelper.AreEqual(CurrentMeasurementAutoRangeLowerLimit, o.CurrentMeasurementAutoRangeLowerLimit) &&
			             ApplyCurrentMeasurementAutoRangeLowerLimit == o.ApplyCurrentMeasurementAutoRangeLowerLimit &&
			             MathHelper.AreEqual(CurrentMeasurementAutoRangeUpperLimit, o.CurrentMeasurementAutoRangeUpperLimit) &&
			             ApplyCurrentMeasurementAutoRangeUpperLimit == o.ApplyCurrentMeasurementAutoRangeUpperLimit &&
			             MathHelper.AreEqual(VoltageSourceRangeInVolts, o.VoltageSourceRangeInVolts) &&
			             ApplyVoltageSourceRangeInVolts == o.ApplyVoltageSourceRangeInVolts &&
			             OutputEnabled == o.OutputEnabled &&
			             ApplyOutputEnabled == o.ApplyOutputEnabled &&
			             MathHelper.AreEqual(VoltageAmplitude, o.VoltageAmplitude) &&
			             ApplyVoltageAmplitude == o.ApplyVoltageAmplitude &&
			             MathHelper.AreEqual(VoltageSourceCurrentLimit, o.VoltageSourceCurrentLimit) &&
			             ApplyVoltageSourceCurrentLimit == o.ApplyVoltageSourceCurrentLimit &&
			             DisableOnCompliance == o.DisableOnCompliance &&
			             ApplyDisableOnCompliance == o.ApplyDisableOnCompliance &&
			             InterlockEnabled == o.InterlockEnabled &&
			             ApplyInterlockEnabled == o.ApplyInterlockEnabled &&
			             MedianFilterEnabled == o.MedianFilterEnabled &&
			             ApplyMedianFilterEnabled == o.ApplyMedianFilterEnabled &&
			             MedianFilterRank == o.MedianFilterRank &&
			             ApplyMedianFilterRank == o.ApplyMedianFilterRank &&
			             ApplyAmplitudeAtFinish == o.ApplyAmplitudeAtFinish &&
			             MathHelper.AreEqual(AmplitudeAtFinish, o.AmplitudeAtFinish) &&
			             ApplyOutputEnabledAtFinish == o.ApplyOutputEnabledAtFinish &&
			             OutputEnabledAtFinish == o.OutputEnabledAtFinish;
			return result;
		}
		
		public override int GetHashCode()
		{
			// Only base state is hashed. Because Equals also requires base.Equals, equal objects
			// still share a hash code as long as the base pair is consistent, but settings that
			// differ only in fields declared here collide.
			return base.GetHashCode();
		}
		
		public override void ShowProperties(
			IRegionManager regionManager,
			DeviceSettings deviceSettings)
		{
			// Logs through the logger resolved from the global container, then asks the region
			// manager to show Ki6487SettingsView in DeviceSettingsTabRegion. It hands over the
			// deviceSettings argument, not this instance, under the DeviceSettings key.
			ContainerLocator.Container.Resolve<ILoggerFacade>()
			    .Log(
				    $"Show settings for {this.Name} driver",
				    Category.Debug);
			var parameters = new NavigationParameters { { "DeviceSettings", deviceSettings } };
			regionManager.RequestNavigate(
				"DeviceSettingsTabRegion",
				"Ki6487SettingsView",
				NavigationUtility.Callback,
				parameters);
		}

		protected override DeviceSettings CreateNewSettings()
		{
			return new Ki6487Settings();
		}

		protected override ValidationResult Validate()
		{
			// The validator is built once and kept for every later validation.
			if (this.validator == null)
			{
				this.validator = new Ki6487SettingsValidator();
			}

			return this.validator.Validate(this);
		}

		private void SetupDefaultCommunicationInterfaces()
		{
			var tcpip =
				new TcpipSocketSettings
					{
						Port = 7777,
						CommunicationLoggerName = this.CommunicationLoggerName,
						DisableTerminationSettingsChanges = true,
						TimeoutInMilliseconds = 15000
					};
			// The TCP/IP and serial settings each appear twice in the list: once as they are and
			// once wrapped by a native variant built from them.
			var nativeTcpip = new NativeTcpipSocketSettings(tcpip);
			
			var serial = new SerialSettings
					{
						Port = "ASRL3",
						BaudRate = 9600,
						TimeoutInMilliseconds = 15000,
						DataBits = 8,
						StopBits = default(Ivi.Visa.SerialStopBitsMode),
						Parity = Ivi.Visa.SerialParity.None,
						CommunicationLoggerName = this.CommunicationLoggerName,
						DisableSerialSettingsChanges = true,
						DisableTerminationSettingsChanges = true,
						RecoveryTimeInMilliseconds = 5,
					};

			var gpib = new GpibSettings
			           		{
			           			Board = 0,
			           			Address = 12,
			           			TimeoutInMilliseconds = 10000,
								CommunicationLoggerName = this.CommunicationLoggerName
			           		};

			var nativeSerial = new NativeSerialSettings(serial);
			// The order of these calls decides the default, since CurrentInterface takes the name
			// of the first entry, the native serial interface.
			this.SupportedInterfaces.Add(nativeSerial);
			this.SupportedInterfaces.Add(nativeTcpip);
			this.SupportedInterfaces.Add(serial);
			this.SupportedInterfaces.Add(tcpip);
			this.SupportedInterfaces.Add(gpib);
			this.CurrentInterface = this.SupportedInterfaces.First().Name;
		}
	}
}
