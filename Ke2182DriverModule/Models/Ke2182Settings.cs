using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using FluentValidation;
using FluentValidation.Results;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Regions;
using SciChart.Core.Extensions;

namespace PrisaDex.Models
{
	/// <summary>
	/// Ke2182SettingsValidator.
	/// </summary>
	/// <seealso cref="FluentValidator{Ke2182Settings}" />
	public class Ke2182SettingsValidator : FluentValidator<Ke2182Settings>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Ke2182SettingsValidator"/> class.
		/// </summary>
		public Ke2182SettingsValidator()
		{
			// The base device rules are included. Of this driver's settings, only NplCycles is
			// checked, and only when ApplyNplCycles is set: 0.05 fails with the flag on and passes
			// with it off.
			BuildMeasureRangeRules();
		}

		/// <summary>
		/// Builds the measure range rules.
		/// </summary>
		private void BuildMeasureRangeRules()
		{
			this.Include(new DeviceSettingsValidator());

			RuleFor(s => s.NplCycles)
				.InclusiveBetween(Ke2182Settings.MinNplc, Ke2182Settings.MaxNplc).When(s => s.ApplyNplCycles)
				.WithMessage($"Integration rate must be between {Ke2182Settings.MinNplc} and {Ke2182Settings.MaxNplc} power line cycles.");
		}
	}

	/// <summary>
	/// Minimal driver settings.
	/// </summary>
	/// <seealso cref="DeviceSettings" />
	public sealed class Ke2182Settings : DeviceSettings
	{
		/// <summary>
		/// The name for this driver. Must be unique within the system and is used via reflection. 
		/// </summary>
		public const string DriverName = "KI2182";

		/// <summary>
		/// The Help system context string.
		/// </summary>
		public const string HelpContextString = "Keithley2182Settings.html";

		/// <summary>
		/// Default measure voltage range setting.
		/// </summary>
		public const double DefaultMeasureVoltageRange = 1.0;

		/// <summary>
		/// The default power line cycle to integrate over during a measurement.
		/// </summary>
		public const double DefaultNplc = 1.0;

		/// <summary>
		/// The minimum power line cycle to integrate over during a measurement.
		/// </summary>
		public const double MinNplc = 0.1;

		/// <summary>
		/// The maximum power line cycle to integrate over during a measurement.
		/// </summary>
		public const double MaxNplc = 60.0;

		/// <summary>
		/// The minimum display digits.
		/// </summary>
		public const int MinDisplayDigits = 4;

		/// <summary>
		/// The maximum display digits.
		/// </summary>
		public const int MaxDisplayDigits = 8;

		/// <summary>
		/// The available measure voltage ranges.
		/// </summary>
		public static readonly double[] MeasureVoltageRanges = { 0.01, 0.1, 1.0, 10.0, 100.0 };

		/// <summary>
		/// The available digit options.
		/// </summary>
		public static readonly int[] DigitOptions = { 3, 4, 5, 6, 7, 8 };

		#region private fields

		/// <summary>
		/// The validator singleton. Used to ensure we don't have to reconstruct the validator each
		/// time we want to validate something.
		/// </summary>
		private Ke2182SettingsValidator validator;

		#endregion private fields

		#region constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Ke2182Settings"/> class.
		/// </summary>
		public Ke2182Settings()
		{
			// Name and CommunicationLoggerName are set first, because the default interfaces copy
			// CommunicationLoggerName. The simulator is set up last, after the interfaces exist.
			Name = DriverName;
			CommunicationLoggerName = "KI2182CommunicationLogger";
			InstrumentSignature = "KEITHLEY INSTRUMENTS INC.,MODEL 2182";
			SetupDefaultCommunicationInterfaces();

			ApplyMeasureVoltageRange = false;
			// NaN means auto-range; MeasureVoltageAutoRangeEnabled is derived from it.
			MeasureVoltageRange = double.NaN;
			ApplyDisplayDigits = false;
			// Matches the simulator's canned DIGits? reply.
			DisplayDigits = 8;
			ApplyNplCycles = false;
			NplCycles = DefaultNplc;

			SetupDefaultSimulator();
		}

		#endregion constructors

		#region properties

		/// <summary>
		/// Gets or sets a value indicating whether the voltage measurement range should be applied.
		/// Set to disabled if we do not changes to the KI2182 for this setting.
		/// </summary>
		/// <value>
		///   <c>true</c> if measure voltage range selection should be applied; otherwise, <c>false</c>.
		/// </value>
		[DataMember]
		public bool ApplyMeasureVoltageRange { get; set; }

		/// <summary>
		/// Gets or sets the voltage measurement range.
		/// If nan, auto range is enabled. Valid values are double.NaN, 0.01, 0.1, 1, 10 and 100.
		/// </summary>
		[DataMember]
		public double MeasureVoltageRange { get; set; }

		/// <summary>
		/// Gets a value indicating whether the measurement auto range is enabled.
		/// </summary>
		public bool MeasureVoltageAutoRangeEnabled => MeasureVoltageRange.IsNaN();

		/// <summary>
		/// Gets or sets a value indicating whether the display digit should be applied.
		/// Set to disabled if we do not changes to the KI2182 for this setting.
		/// </summary>
		/// <value>
		///   <c>true</c> if display digit selection should be applied; otherwise, <c>false</c>.
		/// </value>
		[DataMember]
		public bool ApplyDisplayDigits { get; set; }

		/// <summary>
		/// Gets or sets the display digit.
		/// </summary>
		[DataMember]
		public int DisplayDigits { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the integration rate should be applied.
		/// Set to disabled if we do not changes to the KI2182 for this setting.
		/// </summary>
		/// <value>
		///   <c>true</c> if integration rate selection should be applied; otherwise, <c>false</c>.
		/// </value>
		[DataMember]
		public bool ApplyNplCycles { get; set; }

		/// <summary>
		/// Gets or sets the NPL cycles.
		/// </summary>
		[DataMember]
		public double NplCycles { get; set; }

		/// <summary>
		/// Gets the driver category.
		/// </summary>
		public override DriverCategory DriverCategory => DriverCategory.Generic;

		/// <summary>
		/// Gets the help target.
		/// </summary>
		/// <value>The help target.</value>
		public override string HelpTarget => "Ke2182DriverModule";

		/// <summary>
		/// Gets the help page context string.
		/// </summary>
		/// <value>The Keithley 2182 help context html file name.</value>
		public override string HelpContext => HelpContextString;

		#endregion properties

		#region methods

		/// <summary>
		/// Creates a copy of the settings object.
		/// </summary>
		/// <returns>The new settings object.</returns>
		public override DeviceSettings Copy()
		{
			// Every added property must be copied here and compared in Equals, or copies will
			// differ from their source.
			var copySettings = (Ke2182Settings)base.Copy();
			copySettings.MeasureVoltageRange = MeasureVoltageRange;
			copySettings.ApplyMeasureVoltageRange = ApplyMeasureVoltageRange;
			copySettings.ApplyDisplayDigits = ApplyDisplayDigits;
			copySettings.DisplayDigits = DisplayDigits;
			copySettings.ApplyNplCycles = ApplyNplCycles;
			copySettings.NplCycles = NplCycles;
			return copySettings;
		}

		/// <summary>
		/// Returns a value indicating if this is equal to the other object.
		/// </summary>
		/// <param name="other">The other object to compare against.</param>
		/// <returns><see langword="true"/> if this is equal to the comparison object.</returns>
		public override bool Equals(object other)
		{
			if (!(other is Ke2182Settings settings))
			{
				return false;
			}

			return base.Equals(other) &&
				   MeasureVoltageRange.AreEqual(settings.MeasureVoltageRange) &&
				   ApplyMeasureVoltageRange == settings.ApplyMeasureVoltageRange &&
				   ApplyDisplayDigits == settings.ApplyDisplayDigits && DisplayDigits == settings.DisplayDigits &&
				   ApplyNplCycles == settings.ApplyNplCycles &&
				   NplCycles.AreEqual(settings.NplCycles);
		}

		/// <summary>
		/// We need to override GetHashCode if we override Equals.
		/// </summary>
		/// <returns>A hash of this object.</returns>
		public override int GetHashCode()
		{
			// Only the base hash is used; Equals also requires base.Equals, so equal settings
			// still hash alike.
			return base.GetHashCode();
		}

		/// <summary>
		/// Shows the properties window for a generic Driver type.
		/// </summary>
		/// <param name="regionManager">The UI region manager for navigation.</param>
		/// <param name="deviceSettings">Device Settings object.</param>
		public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
		{
			var logger = ContainerLocator.Container.Resolve<ILoggerFacade>();
			logger.Log("Show settings for Ke2182 driver", Category.Debug);
			var parameters = new NavigationParameters {{"DeviceSettings", deviceSettings}};
			regionManager.RequestNavigate("DeviceSettingsTabRegion", "Ke2182SettingsView", NavigationUtility.Callback, parameters);
		}

		/// <summary>
		/// Creates a new Ke2182Settings object.
		/// </summary>
		/// <returns>A new Ke2182Settings object.</returns>
		protected override DeviceSettings CreateNewSettings()
		{
			return new Ke2182Settings();
		}

		/// <summary>
		/// Performs property value validation.
		/// </summary>
		/// <returns>The validation results.</returns>
		protected override ValidationResult Validate()
		{
			// Built once per instance and reused.
			if (validator == null)
			{
				validator = new Ke2182SettingsValidator();
			}

			return validator.Validate(this);
		}

		#region private methods

		/// <summary>
		/// Sets up simulator settings for this driver to work off line.
		/// </summary>
		private void SetupDefaultSimulator()
		{
			var simulatedCommands = new Dictionary<string, string>
			{
				["*IDN?"] = "KEITHLEY INSTRUMENTS INC.,MODEL 2182 ,0810328,A07  /A02",
				["*STB?"] = "0",
				["*ESR?"] = "0",
				["SYSTem:ERRor?"] = "0,\"No error\""
			};
			// Keys must match the driver's query text exactly, because the driver's NPLC and
			// digits setters overwrite these entries in simulation.
			simulatedCommands["SENSe1:VOLTage:NPLCycles?"] = DefaultNplc.ToString(CultureInfo.InvariantCulture);
			simulatedCommands["SENSe1:VOLTage:DIGits?"] = 8.ToString();

			((SimulatorSettings)Interfaces[0]).SimulatedCommands = simulatedCommands;
		}

		/// <summary>
		/// Sets up the default communication interfaces.
		/// </summary>
		private void SetupDefaultCommunicationInterfaces()
		{
			var gpibSettings = new GpibSettings { Board = 0, Address = 7, TimeoutInMilliseconds = 5000, CommunicationLoggerName = CommunicationLoggerName };

			var serialSettings = new SerialSettings
			{
				Port = "ASRL3",
				BaudRate = 9600,
				TimeoutInMilliseconds = 7000,
				DataBits = 8,
				StopBits = default(Ivi.Visa.SerialStopBitsMode),
				Parity = Ivi.Visa.SerialParity.None,
				FlowControl = Ivi.Visa.SerialFlowControlModes.None,
				CommunicationLoggerName = CommunicationLoggerName,
				DisableSerialSettingsChanges = false,
				RecoveryTimeInMilliseconds = 5
			};

			var nativeSettings = new NativeSerialSettings(serialSettings);

			// Insertion order matters: CurrentInterface takes the first entry, so native serial is
			// the default.
			SupportedInterfaces.Add(nativeSettings);
			SupportedInterfaces.Add(gpibSettings);
			SupportedInterfaces.Add(serialSettings);

			CurrentInterface = SupportedInterfaces.First().Name;
		}

		#endregion private methods

		#endregion methods
	}
}
