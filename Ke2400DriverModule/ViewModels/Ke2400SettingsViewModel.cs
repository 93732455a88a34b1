/*
 * Wraps a Ke2400Settings object for a WPF settings tab. Each bindable property reads or writes the
 * matching Settings member, and every change that takes effect calls Settings.ValidateModel and
 * raises PropertyChanged. Each setting has an Apply flag, and the flags are grouped under
 * tri-state toggles (source, measure, measure ranges, source ranges, limits, device). Each toggle
 * reports all-on, all-off or mixed, and setting it sets the whole group at once. Settings arrives
 * as a navigation parameter in OnNavigatedTo, so the Settings-backed properties throw
 * NullReferenceException if read before then. Choice lists are built once in the constructor, and
 * changes to the digit preferences are forwarded as property changes.
 */
using PrisaDex.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Common;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using Prism.Ioc;
using PrisaDex.MLInfrastructure.Interfaces;
using System.Runtime;
using PrisaDex.MCSPlatform.Utilities.ViewModels;

namespace PrisaDex.ViewModels
{
  public class Ke2400SettingsViewModel : DeviceSettingsTabViewModelBase
  {
    /// <summary>
    /// The choice lists are built here rather than on navigation, so they exist before the view
    /// binds. The preferences handler lets the digit-count properties, and the values formatted
    /// with them, refresh when the user changes a preference.
    /// </summary>
    public Ke2400SettingsViewModel(IEventAggregator eventAggregator, IUserPreferences userPreferences, IGlobalExecutionService globalExecutionService) : base(eventAggregator, globalExecutionService)
    {
      this.userPreferences = userPreferences;
      userPreferences.AddWeakPropertyChangedHandler(UserPreferences_PropertyChanged);
      Title = "KI2400 Settings";
      BuildEnumLists();
    }

    /// <summary>
    /// Null until OnNavigatedTo assigns it, and every wrapper property below dereferences it.
    /// Assigning it raises no PropertyChanged of its own.
    /// </summary>
    public Ke2400Settings Settings { get; set; }

    public bool ApplySourceMode
    {
      get => Settings.ApplySourceMode;
      set
      {
        // Returning on an unchanged value skips the validation pass and avoids notifications that
        // would make the group toggle re-evaluate for nothing.
        if (Settings.ApplySourceMode == value)
        {
          return;
        }
        Settings.ApplySourceMode = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        // The Source group toggle reads this flag, so it must be re-raised for its tri-state check
        // box to follow a single flag edit.
        RaisePropertyChanged(nameof(ToggleSourceApplyIsChecked));
      }
    }

    public bool ApplyMeasureFunction
    {
      get => Settings.ApplyMeasureFunction;
      set
      {
        if (Settings.ApplyMeasureFunction == value)
        {
          return;
        }
        Settings.ApplyMeasureFunction = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        // The Measure toggle mirrors this one flag, so it is re-raised here.
        RaisePropertyChanged(nameof(ToggleMeasureApplyIsChecked));
      }
    }

    public bool ApplyTerminals
    {
      get => Settings.ApplyTerminals;
      set
      {
        if (Settings.ApplyTerminals == value)
        {
          return;
        }
        Settings.ApplyTerminals = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        // ApplyTerminals is the only flag behind the Device toggle.
        RaisePropertyChanged(nameof(ToggleDeviceApplyIsChecked));
      }
    }

    public bool ApplyOutputEnabled
    {
      get => Settings.ApplyOutputEnabled;
      set
      {
        if (Settings.ApplyOutputEnabled == value)
        {
          return;
        }
        Settings.ApplyOutputEnabled = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        // Part of the Source group, together with ApplySourceMode and both amplitude flags.
        RaisePropertyChanged(nameof(ToggleSourceApplyIsChecked));
      }
    }

    public bool ApplyMeasureCurrentRange
    {
      get => Settings.ApplyMeasureCurrentRange;
      set
      {
        if (Settings.ApplyMeasureCurrentRange == value)
        {
          return;
        }
        Settings.ApplyMeasureCurrentRange = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        // The measure current and measure voltage range flags form the measure-ranges group.
        RaisePropertyChanged(nameof(ToggleMeasureRangesApplyIsChecked));
      }
    }

    public bool ApplySourceCurrentRange
    {
      get => Settings.ApplySourceCurrentRange;
      set
      {
        if (Settings.ApplySourceCurrentRange == value)
        {
          return;
        }
        Settings.ApplySourceCurrentRange = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        // The source current and source voltage range flags form the source-ranges group.
        RaisePropertyChanged(nameof(ToggleSourceRangesApplyIsChecked));
      }
    }

    public bool ApplyCurrentAmplitude
    {
      get => Settings.ApplyCurrentAmplitude;
      set
      {
        if (Settings.ApplyCurrentAmplitude == value)
        {
          return;
        }
        Settings.ApplyCurrentAmplitude = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        RaisePropertyChanged(nameof(ToggleSourceApplyIsChecked));
      }
    }

    public bool ApplyComplianceCurrent
    {
      get => Settings.ApplyComplianceCurrent;
      set
      {
        if (Settings.ApplyComplianceCurrent == value)
        {
          return;
        }
        Settings.ApplyComplianceCurrent = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        // Compliance current, compliance voltage and the voltage protection limit flags make up
        // the Limits group.
        RaisePropertyChanged(nameof(ToggleLimitsApplyIsChecked));
      }
    }

    public bool ApplyMeasureVoltageRange
    {
      get => Settings.ApplyMeasureVoltageRange;
      set
      {
        if (Settings.ApplyMeasureVoltageRange == value)
        {
          return;
        }
        Settings.ApplyMeasureVoltageRange = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        RaisePropertyChanged(nameof(ToggleMeasureRangesApplyIsChecked));
      }
    }

    public bool ApplySourceVoltageRange
    {
      get => Settings.ApplySourceVoltageRange;
      set
      {
        if (Settings.ApplySourceVoltageRange == value)
        {
          return;
        }
        Settings.ApplySourceVoltageRange = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        RaisePropertyChanged(nameof(ToggleSourceRangesApplyIsChecked));
      }
    }

    public bool ApplyVoltageAmplitude
    {
      get => Settings.ApplyVoltageAmplitude;
      set
      {
        if (Settings.ApplyVoltageAmplitude == value)
        {
          return;
        }
        Settings.ApplyVoltageAmplitude = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        RaisePropertyChanged(nameof(ToggleSourceApplyIsChecked));
      }
    }

    public bool ApplyComplianceVoltage
    {
      get => Settings.ApplyComplianceVoltage;
      set
      {
        if (Settings.ApplyComplianceVoltage == value)
        {
          return;
        }
        Settings.ApplyComplianceVoltage = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        RaisePropertyChanged(nameof(ToggleLimitsApplyIsChecked));
      }
    }

    public bool ApplyVoltageProtectionLimit
    {
      get => Settings.ApplyVoltageProtectionLimit;
      set
      {
        if (Settings.ApplyVoltageProtectionLimit == value)
        {
          return;
        }
        Settings.ApplyVoltageProtectionLimit = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        RaisePropertyChanged(nameof(ToggleLimitsApplyIsChecked));
      }
    }

    public SourceMode SourceMode
    {
      get => Settings.SourceMode;
      set
      {
        if (SourceMode == value)
        {
          return;
        }
        Settings.SourceMode = value;
        // Validation runs after every accepted edit, whether to a value or an Apply flag, so the
        // model's validation state always reflects the latest input.
        Settings.ValidateModel();
        RaisePropertyChanged();
      }
    }

    public MeasureFunction MeasureFunction
    {
      get => Settings.MeasureFunction;
      set
      {
        if (MeasureFunction == value)
        {
          return;
        }
        Settings.MeasureFunction = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
      }
    }

    public Terminals Terminals
    {
      get => Settings.Terminals;
      set
      {
        if (Terminals == value)
        {
          return;
        }
        Settings.Terminals = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
      }
    }

    public bool OutputEnabled
    {
      get => Settings.OutputEnabled;
      set
      {
        if (Settings.OutputEnabled == value)
        {
          return;
        }
        Settings.OutputEnabled = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
      }
    }

    public double MeasureCurrentRange
    {
      get => Settings.MeasureCurrentRange;
      set
      {
        // Doubles are compared with MathHelper.AreEqual rather than ==. The early return therefore
        // follows that helper's notion of equality, including for the double.NaN that marks Auto
        // range.
        if (MathHelper.AreEqual(MeasureCurrentRange, value))
        {
          return;
        }
        Settings.MeasureCurrentRange = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        RaisePropertyChanged(nameof(ToggleMeasureRangesApplyIsChecked));
      }
    }

    public double SourceCurrentRange
    {
      get => Settings.SourceCurrentRange;
      set
      {
        if (MathHelper.AreEqual(SourceCurrentRange, value))
        {
          return;
        }
        Settings.SourceCurrentRange = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        RaisePropertyChanged(nameof(ToggleSourceRangesApplyIsChecked));
      }
    }

    public double CurrentAmplitude
    {
      get => Settings.CurrentAmplitude;
      set
      {
        if (MathHelper.AreEqual(CurrentAmplitude, value))
        {
          return;
        }
        Settings.CurrentAmplitude = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
      }
    }

    public double ComplianceCurrent
    {
      get => Settings.ComplianceCurrent;
      set
      {
        if (MathHelper.AreEqual(ComplianceCurrent, value))
        {
          return;
        }
        Settings.ComplianceCurrent = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
      }
    }

    public double MeasureVoltageRange
    {
      get => Settings.MeasureVoltageRange;
      set
      {
        if (MathHelper.AreEqual(MeasureVoltageRange, value))
        {
          return;
        }
        Settings.MeasureVoltageRange = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        RaisePropertyChanged(nameof(ToggleMeasureRangesApplyIsChecked));
      }
    }

    public double SourceVoltageRange
    {
      get => Settings.SourceVoltageRange;
      set
      {
        if (MathHelper.AreEqual(SourceVoltageRange, value))
        {
          return;
        }
        Settings.SourceVoltageRange = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
        RaisePropertyChanged(nameof(ToggleSourceRangesApplyIsChecked));
      }
    }

    public double VoltageAmplitude
    {
      get => Settings.VoltageAmplitude;
      set
      {
        if (MathHelper.AreEqual(VoltageAmplitude, value))
        {
          return;
        }
        Settings.VoltageAmplitude = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
      }
    }

    public double ComplianceVoltage
    {
      get => Settings.ComplianceVoltage;
      set
      {
        if (MathHelper.AreEqual(ComplianceVoltage, value))
        {
          return;
        }
        Settings.ComplianceVoltage = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
      }
    }

    public double VoltageProtectionLimit
    {
      get => Settings.VoltageProtectionLimit;
      set
      {
        if (MathHelper.AreEqual(VoltageProtectionLimit, value))
        {
          return;
        }
        Settings.VoltageProtectionLimit = value;
        Settings.ValidateModel();
        RaisePropertyChanged();
      }
    }

    /// <summary>
    /// Each pair holds a display label and the value that selecting it writes into Settings.
    /// </summary>
    public List<KeyValuePair<string, Enum>> AvailableSourceModes { get; private set; }

    public List<KeyValuePair<string, Enum>> AvailableMeasureFunctions { get; private set; }

    public List<KeyValuePair<string, Enum>> AvailableTerminals { get; private set; }

    public List<KeyValuePair<string, double>> AvailableMeasureCurrentRanges { get; private set; }

    public List<KeyValuePair<string, double>> AvailableMeasureVoltageRanges { get; private set; }

    public List<KeyValuePair<string, double>> AvailableSourceCurrentRanges { get; private set; }

    public List<KeyValuePair<string, double>> AvailableSourceVoltageRanges { get; private set; }

    /// <summary>
    /// Read live from the preferences object. UserPreferences_PropertyChanged re-raises these so
    /// any formatting bound to them updates.
    /// </summary>
    public int PreferredCurrentDigits => userPreferences.PreferredCurrentDigits;

    public int PreferredVoltageDigits => userPreferences.PreferredVoltageDigits;

    public bool? ToggleSourceApplyIsChecked
    {
      get
      {
        // True when all four source flags are set, false when none are, and null for a mix. For
        // example, only ApplySourceMode set gives null, which a tri-state check box shows as
        // indeterminate.
        if (ApplySourceMode && ApplyOutputEnabled && ApplyCurrentAmplitude && ApplyVoltageAmplitude)
        {
          return true;
        }
        else if (!ApplySourceMode && !ApplyOutputEnabled && !ApplyCurrentAmplitude && !ApplyVoltageAmplitude)
        {
          return false;
        }
        return null;
      }
      set
      {
        // Only true counts as on, so both false and null clear the whole group.
        var newValue = value == true;
        ApplySourceMode = newValue;
        ApplyOutputEnabled = newValue;
        ApplyCurrentAmplitude = newValue;
        ApplyVoltageAmplitude = newValue;
        // Each flag setter already raises this property when its flag changes. This final raise
        // covers the case where every flag already held newValue and all the setters returned
        // early, so the check box is still told to re-read.
        RaisePropertyChanged(nameof(ToggleSourceApplyIsChecked));
      }
    }

    public bool? ToggleMeasureApplyIsChecked
    {
      get
      {
        // With one flag behind it, this toggle simply mirrors ApplyMeasureFunction as true or
        // false.
        if (ApplyMeasureFunction)
        {
          return true;
        }
        else if (!ApplyMeasureFunction)
        {
          return false;
        }
        return null;
      }
      set
      {
        var newValue = value == true;
        ApplyMeasureFunction = newValue;
        RaisePropertyChanged(nameof(ToggleMeasureApplyIsChecked));
      }
    }

    public bool? ToggleMeasureRangesApplyIsChecked
    {
      get
      {
        // Same all, none or mixed rule, applied to the two measure range flags.
        if (ApplyMeasureCurrentRange && ApplyMeasureVoltageRange)
        {
          return true;
        }
        else if (!ApplyMeasureCurrentRange && !ApplyMeasureVoltageRange)
        {
          return false;
        }
        return null;
      }
      set
      {
        var newValue = value == true;
        ApplyMeasureCurrentRange = newValue;
        ApplyMeasureVoltageRange = newValue;
        RaisePropertyChanged(nameof(ToggleMeasureRangesApplyIsChecked));
      }
    }

    public bool? ToggleSourceRangesApplyIsChecked
    {
      get
      {
        // Same all, none or mixed rule, applied to the two source range flags.
        if (ApplySourceCurrentRange && ApplySourceVoltageRange)
        {
          return true;
        }
        else if (!ApplySourceCurrentRange && !ApplySourceVoltageRange)
        {
          return false;
        }
        return null;
      }
      set
      {
        var newValue = value == true;
        ApplySourceCurrentRange = newValue;
        ApplySourceVoltageRange = newValue;
        RaisePropertyChanged(nameof(ToggleSourceRangesApplyIsChecked));
      }
    }

    public bool? ToggleLimitsApplyIsChecked
    {
      get
      {
        // Same all, none or mixed rule, applied to the three limit flags; mixed yields null.
        if (ApplyComplianceCurrent && ApplyComplianceVoltage && ApplyVoltageProtectionLimit)
        {
          return true;
        }
        else if (!ApplyComplianceCurrent && !ApplyComplianceVoltage && !ApplyVoltageProtectionLimit)
        {
          return false;
        }
        return null;
      }
      set
      {
        var newValue = value == true;
        ApplyComplianceCurrent = newValue;
        ApplyComplianceVoltage = newValue;
        ApplyVoltageProtectionLimit = newValue;
        RaisePropertyChanged(nameof(ToggleLimitsApplyIsChecked));
      }
    }

    public bool? ToggleDeviceApplyIsChecked
    {
      get
      {
        // Mirrors the single ApplyTerminals flag.
        if (ApplyTerminals)
        {
          return true;
        }
        else if (!ApplyTerminals)
        {
          return false;
        }
        return null;
      }
      set
      {
        var newValue = value == true;
        ApplyTerminals = newValue;
        RaisePropertyChanged(nameof(ToggleDeviceApplyIsChecked));
      }
    }

    public override void OnNavigatedTo(NavigationContext navigationContext)
    {
      // The logger is resolved from the static container locator on each navigation rather than
      // injected.
      var logger = ContainerLocator.Container.Resolve<ILoggerFacade>();
      logger.Log($"Ke2400SettingsViewModel.OnNavigatedTo()", Category.Debug);

      // The direct cast throws InvalidCastException if the DeviceSettings parameter holds another
      // type. Settings is assigned before the base call runs, so it is in place by then.
      Settings = (Ke2400Settings)navigationContext.Parameters["DeviceSettings"];
      base.OnNavigatedTo(navigationContext);

      logger.Log($"Finished navigating to Ke2400SettingsViewModel", Category.Debug);
    }

    private void BuildEnumLists()
    {
      // ToKeyValueList turns each enum type into label/value pairs for the enum-backed combo
      // boxes.
      AvailableSourceModes = typeof(SourceMode).ToKeyValueList();
      AvailableMeasureFunctions = typeof(MeasureFunction).ToKeyValueList(MeasureFunction.None);
      AvailableTerminals = typeof(Terminals).ToKeyValueList();
      // double.NaN marks Auto range. Every other value is 1.05 times its label: "10 mA" stores
      // 1.05E-02 = 0.0105 A, and "1 µA" stores 1.05E-06 A.
      AvailableMeasureCurrentRanges = new()
      {
        new("Auto range", double.NaN),
        new("1 µA", 1.05E-06),
        new("10 µA", 0.0000105),
        new("100 µA", 0.000105),
        new("1 mA", 1.05000E-03),
        new("10 mA", 1.05000E-02),
        new("100 mA", 1.05000E-01),
        new("1 A", 1.05E+00)
      };

      // Voltage entries use the same 1.05 factor: "200 mV" stores 0.21 and "20 V" stores 21.
      AvailableMeasureVoltageRanges = new()
      {
        new("Auto range", double.NaN),
        new("200 mV", 2.1E-01),
        new("2 V", 2.1E+00),
        new("20 V", 2.1E+01),
        new("200 V", 2.1E+02)
      };

      // Holds the same labels and values as the measure current list, written in a different
      // notation.
      AvailableSourceCurrentRanges = new()
      {
        new("Auto range", double.NaN),
        new("1 µA", 1.05E-06),
        new("10 µA", 1.05E-05),
        new("100 µA", 1.05E-04),
        new("1 mA", 1.05E-03),
        new("10 mA", 1.05E-02),
        new("100 mA", 1.05E-01),
        new("1 A", 1.05E+00)
      };

      // Identical in value to the measure voltage list; 2.10E+02 equals 2.1E+02.
      AvailableSourceVoltageRanges = new()
      {
        new("Auto range", double.NaN),
        new("200 mV", 2.1E-01),
        new("2 V", 2.1E+00),
        new("20 V", 2.1E+01),
        new("200 V", 2.10E+02)
      };
    }

    private void UserPreferences_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      // The current digit count and the current values formatted with it are re-raised, so bound
      // text re-reads and re-formats.
      if (e.PropertyName.Equals("PreferredCurrentDigits"))
      {
        RaisePropertyChanged(nameof(PreferredCurrentDigits));
        RaisePropertyChanged(nameof(MeasureCurrentRange));
        RaisePropertyChanged(nameof(CurrentAmplitude));
        RaisePropertyChanged(nameof(ComplianceCurrent));
      }

      if (e.PropertyName.Equals("PreferredVoltageDigits"))
      {
        // The voltage digit count and the voltage values formatted with it are re-raised in the
        // same way.
        RaisePropertyChanged(nameof(PreferredVoltageDigits));
        RaisePropertyChanged(nameof(MeasureVoltageRange));
        RaisePropertyChanged(nameof(VoltageAmplitude));
        RaisePropertyChanged(nameof(ComplianceVoltage));
        RaisePropertyChanged(nameof(VoltageProtectionLimit));
      }
    }

    /// <summary>
    /// Held so the two digit-count getters can read the latest preference values.
    /// </summary>
    private readonly IUserPreferences userPreferences;
  }
}
