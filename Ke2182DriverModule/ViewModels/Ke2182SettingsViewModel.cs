using System.Collections.Generic;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using PrisaDex.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Interfaces;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;

namespace PrisaDex.ViewModels
{
	/// <summary>
	/// View model for the KI2182 driver settings.
	/// </summary>
	/// <seealso cref="DeviceSettingsTabViewModelBase" />
	public sealed class Ke2182SettingsViewModel : DeviceSettingsTabViewModelBase
	{
		#region constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Ke2182SettingsViewModel"/> class.
		/// </summary>
		/// <param name="eventAggregator">The event aggregator.</param>
		/// <param name="globalExecutionService">The application level execution service that tracks global application state.</param>
		// ReSharper disable once SuggestBaseTypeForParameter
		public Ke2182SettingsViewModel(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService)
			: base(eventAggregator, globalExecutionService)
		{
			// The option lists are built here, but Settings stays null until OnNavigatedTo. No
			// bound property may be read before navigation.
			Title = "KI2182 Settings";
			BuildEnumLists();
		}

		#endregion constructors

		#region public properties

		/// <summary>
		/// Gets the settings model.
		/// </summary>
		public Ke2182Settings Settings { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the voltage measurement range should be applied.
		/// Set to disabled if we do not changes to the KI2182 for this setting.
		/// </summary>
		/// <value>
		///   <c>true</c> if measure voltage range selection should be applied; otherwise, <c>false</c>.
		/// </value>
		public bool ApplyMeasureVoltageRange
		{
			get
			{
				return Settings.ApplyMeasureVoltageRange;
			}

			set
			{
				// Unchanged values return early, so validation and notifications run only on real
				// changes.
				if (Settings.ApplyMeasureVoltageRange == value)
				{
					return;
				}

				Settings.ApplyMeasureVoltageRange = value;
				// The settings model is validated after every change, so its errors always reflect
				// the new value.
				Settings.ValidateModel();

				this.RaisePropertyChanged(nameof(ApplyMeasureVoltageRange));
				// Each Apply flag feeds the tri-state toggle, so the toggle's notification is
				// raised as well.
				this.RaisePropertyChanged(nameof(ToggleSettingsApplyIsChecked));
			}
		}

		/// <summary>
		/// Gets or sets the voltage measurement range.
		/// If nan, auto range is enabled. Valid values are double.NaN, 0.01, 0.1, 1, 10, and 100.
		/// </summary>
		public double MeasureVoltageRange
		{
			get
			{
				return Settings.MeasureVoltageRange;
			}

			set
			{
				// NaN stands for auto range, and NaN == NaN is false under plain double
				// comparison. The check therefore goes through MathHelper.AreEqual instead of ==.
				if (MathHelper.AreEqual(MeasureVoltageRange, value))
				{
					return;
				}

				Settings.MeasureVoltageRange = value;
				Settings.ValidateModel();

				this.RaisePropertyChanged(nameof(MeasureVoltageRange));
			}
		}

		/// <summary>
		/// Gets the available voltage measurement ranges.
		/// </summary>
		public List<KeyValuePair<string, double>> AvailableMeasureVoltageRanges { get; private set; }

		/// <summary>
		/// Gets or sets a value indicating whether the display digit should be applied.
		/// Set to disabled if we do not changes to the KI2182 for this setting.
		/// </summary>
		/// <value>
		///   <c>true</c> if display digit selection should be applied; otherwise, <c>false</c>.
		/// </value>
		public bool ApplyDisplayDigits
		{
			get
			{
				return Settings.ApplyDisplayDigits;
			}

			set
			{
				if (Settings.ApplyDisplayDigits == value)
				{
					return;
				}

				Settings.ApplyDisplayDigits = value;
				Settings.ValidateModel();

				this.RaisePropertyChanged(nameof(ApplyDisplayDigits));
				this.RaisePropertyChanged(nameof(ToggleSettingsApplyIsChecked));
			}
		}

		/// <summary>
		/// Gets or sets the display digit.
		/// </summary>
		public int DisplayDigits
		{
			get
			{
				return Settings.DisplayDigits;
			}

			set
			{
				if (Settings.DisplayDigits == value)
				{
					return;
				}

				Settings.DisplayDigits = value;
				Settings.ValidateModel();
				this.RaisePropertyChanged(nameof(DisplayDigits));
			}
		}

		/// <summary>
		/// Gets the available digit options.
		/// </summary>
		public List<KeyValuePair<string, int>> AvailableDigitOptions { get; private set; }

		/// <summary>
		/// Gets or sets a value indicating whether the integration rate should be applied.
		/// Set to disabled if we do not changes to the KI2182 for this setting.
		/// </summary>
		/// <value>
		///   <c>true</c> if integration rate selection should be applied; otherwise, <c>false</c>.
		/// </value>
		public bool ApplyNplCycles
		{
			get
			{
				return Settings.ApplyNplCycles;
			}

			set
			{
				if (Settings.ApplyNplCycles == value)
				{
					return;
				}

				Settings.ApplyNplCycles = value;
				Settings.ValidateModel();

				this.RaisePropertyChanged(nameof(ApplyNplCycles));
				this.RaisePropertyChanged(nameof(ToggleSettingsApplyIsChecked));
			}
		}

		/// <summary>
		/// Gets or sets the NPL cycles.
		/// </summary>
		public double NplCycles
		{
			get
			{
				return Settings.NplCycles;
			}

			set
			{
				if (MathHelper.AreEqual(NplCycles, value))
				{
					return;
				}

				Settings.NplCycles = value;
				Settings.ValidateModel();

				this.RaisePropertyChanged(nameof(NplCycles));
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether all settings should be applied.
		/// This can be true, false, or null which requires custom logic to determine the value.
		/// </summary>
		public bool? ToggleSettingsApplyIsChecked
		{
			get
			{
				// The toggle is true when all three Apply flags are set, false when none are, and
				// null when mixed. For example, range on, digits off and cycles on gives null.
				return ApplyMeasureVoltageRange && ApplyDisplayDigits && ApplyNplCycles ? true : (bool?)(!ApplyMeasureVoltageRange && !ApplyDisplayDigits && !ApplyNplCycles ? false : null);
			}

			set
			{
				// Null counts as false, so setting the indeterminate state clears all three flags.
				// Each flag setter also raises the toggle notification on its own.
				ApplyMeasureVoltageRange = ApplyDisplayDigits = ApplyNplCycles = (value.HasValue && value.GetValueOrDefault());
				this.RaisePropertyChanged(nameof(ToggleSettingsApplyIsChecked));
			}
		}

		#endregion public properties

		#region internal and private methods

		/// <summary>
		/// Builds the enum lists to show for each of the range and digit options.
		/// </summary>
		private void BuildEnumLists()
		{
			// Values are in volts. NaN is the auto-range entry, matching the MeasureVoltageRange
			// convention.
			AvailableMeasureVoltageRanges = new List<KeyValuePair<string, double>>
			{
				new KeyValuePair<string, double>("Auto range", double.NaN),
				new KeyValuePair<string, double>("10 mV", 0.01),
				new KeyValuePair<string, double>("100 mV", 0.1),
				new KeyValuePair<string, double>("1 V", 1.0),
				new KeyValuePair<string, double>("10 V", 10.0),
				new KeyValuePair<string, double>("100 V", 100)
			};

			// Each value counts the half digit as one more whole digit, so "5 ½" maps to 6.
			AvailableDigitOptions = new List<KeyValuePair<string, int>>
			{
				new KeyValuePair<string, int>("3 ½", 4),
				new KeyValuePair<string, int>("4 ½", 5),
				new KeyValuePair<string, int>("5 ½", 6),
				new KeyValuePair<string, int>("6 ½", 7),
				new KeyValuePair<string, int>("7 ½", 8)
			};
		}

		#endregion internal and private methods

		#region event handlers

		/// <summary>
		/// Handle the navigation into this tab.
		/// </summary>
		/// <param name="navigationContext">Navigation context object.</param>
		public override void OnNavigatedTo(NavigationContext navigationContext)
		{
			var logger = ContainerLocator.Container.Resolve<ILoggerFacade>();
			logger.Log($"{GetType().Name}.OnNavigatedTo()", Category.Debug);

			// The cast throws InvalidCastException if navigation passes a different settings type.
			// Settings is assigned before the base call runs.
			Settings = (Ke2182Settings)navigationContext.Parameters["DeviceSettings"];
			base.OnNavigatedTo(navigationContext);

			logger.Log("Finished navigating to Ke2182SettingsViewModel", Category.Debug);
		}

		#endregion event handlers
	}
}
