/*
 * Binds a settings tab to one current-source settings object of the 6220/6221 family, which
 * arrives as the "DeviceSettings" navigation parameter. Almost every property forwards to
 * SettingsBase. Each setter returns early when the value is unchanged (doubles are compared via
 * MathHelper.AreEqual), then writes the new value, calls ValidateModel and raises change
 * notification. The Apply flags mark which settings are to be applied, and three nullable toggles
 * summarise and set whole groups of them for the limits, output and ranges sections. The
 * constructor fills the choice lists for combo boxes, and preference changes for displayed digits
 * re-raise the affected numeric properties.
 */
using PrisaDex.Models;
using MCSPlatformCommon.Interfaces;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using MCSPlatformCommon.Drivers;
using System.Collections.Generic;
using System;
using System.ComponentModel;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MCSPlatform.Utilities.ViewModels;

namespace PrisaDex.ViewModels
{
    public class Ke622XSettingsViewModel : DeviceSettingsTabViewModelBase
    {
        private readonly IUserPreferences userPreferences;
        public Ke622XSettingsViewModel(IEventAggregator eventAggregator, IUserPreferences userPreferences, IGlobalExecutionService globalExecutionService)
            : base(eventAggregator, globalExecutionService)
        {
            this.userPreferences = userPreferences;
            // Subscribed so that changes to the preferred digit counts re-raise the numeric
            // properties; see UserPreferences_PropertyChanged. The fixed title set here is
            // replaced by the device name plus " Settings" once OnNavigatedTo receives the
            // settings object.
            Utilities.AddWeakPropertyChangedHandler(this.userPreferences, UserPreferences_PropertyChanged);
            Title = "Ke6200 Series Settings";

            // Pairs a label with an enum value for each output waveform; Sine takes the literal
            // label "Sine" while the others use their enum descriptions. The values are typed as
            // Enum, so this list shares its type with the AC value mode and triax shield lists.
            AvailableOutputShapes = new List<KeyValuePair<string, Enum>>
            {
                new KeyValuePair<string, Enum>(SourceShape.Dc.GetDescription(), SourceShape.Dc),
                new KeyValuePair<string, Enum>("Sine", SourceShape.Sine),
                new KeyValuePair<string, Enum>(SourceShape.Triangle.GetDescription(), SourceShape.Triangle),
                new KeyValuePair<string, Enum>(SourceShape.Square.GetDescription(), SourceShape.Square)
            };

            // Built from the enum type by the ToKeyValueList extension; the triax shield list
            // below is made the same way.
            AvailableAcValueModes = typeof(AcValueMode).ToKeyValueList();

            // Fixed current ranges in amperes, each label matching its value: 2 nA is 2e-9, and
            // each step up multiplies by ten through 20 mA (2e-2); the top entry is 100 mA (0.1).
            // The chosen double is what Range stores, so a new entry needs both its label and its
            // exact value here.
            AvailableCurrentRanges = new List<KeyValuePair<string, double>>()
            {
                { new KeyValuePair<string, double>("2 nA", 2e-9) },
                { new KeyValuePair<string, double>("20 nA", 2e-8) },
                { new KeyValuePair<string, double>("200 nA", 2e-7) },
                { new KeyValuePair<string, double>("2 µA", 2e-6) },
                { new KeyValuePair<string, double>("20 µA", 2e-5) },
                { new KeyValuePair<string, double>("200 µA", 2e-4) },
                { new KeyValuePair<string, double>("2 mA", 2e-3) },
                { new KeyValuePair<string, double>("20 mA", 2e-2) },
                { new KeyValuePair<string, double>("100 mA", 0.1) }
            };

            AvailableTriaxInnerShields = typeof(TriaxInnerShield).ToKeyValueList();
        }

        /// <summary>
        /// Pattern shared by the forwarding setters: the equality check stops a binding that writes
        /// back the same value from re-running validation and notification. ValidateModel is called
        /// after every real change and before the notification is raised.
        /// </summary>
        public bool OutputEnabled
        {
            get => SettingsBase.OutputEnabled;
            set
            {
                if (SettingsBase.OutputEnabled == value)
                    return;
                SettingsBase.OutputEnabled = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(OutputEnabled));
            }
        }
        /// <summary>
        /// Apply flags in the output group also re-raise ToggleOutputApplyIsChecked, because that
        /// toggle's state is computed from them; ApplyAutoRangeEnabled and ApplyRange do the same
        /// for ToggleRangesApplyIsChecked, and ApplyVoltageCompliance does so for
        /// ToggleLimitsApplyIsChecked.
        /// </summary>
        public bool ApplyOutputEnabled
        {
            get => SettingsBase.ApplyOutputEnabled;
            set
            {
                if (SettingsBase.ApplyOutputEnabled == value)
                    return;
                SettingsBase.ApplyOutputEnabled = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(ApplyOutputEnabled));
                RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
            }
        }
        /// <summary>
        /// Counts toward the ranges group toggle, not the output one.
        /// </summary>
        public bool ApplyAutoRangeEnabled
        {
            get => SettingsBase.ApplyAutoRangeEnabled;
            set
            {
                if (SettingsBase.ApplyAutoRangeEnabled == value)
                    return;
                SettingsBase.ApplyAutoRangeEnabled = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(ApplyAutoRangeEnabled));
                RaisePropertyChanged(nameof(ToggleRangesApplyIsChecked));
            }
        }
        public bool ApplyCurrent
        {
            get => SettingsBase.ApplyCurrentAmplitude;
            set
            {
                if (SettingsBase.ApplyCurrentAmplitude == value)
                    return;
                SettingsBase.ApplyCurrentAmplitude = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(ApplyCurrent));
                RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
            }
        }
        public bool ApplyCurrentDcOffset
        {
            get => SettingsBase.ApplyCurrentDcOffset;
            set
            {
                if (SettingsBase.ApplyCurrentDcOffset == value)
                    return;
                SettingsBase.ApplyCurrentDcOffset = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(ApplyCurrentDcOffset));
                RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
            }
        }
        public bool ApplyFrequency
        {
            get => SettingsBase.ApplyFrequency;
            set
            {
                if (SettingsBase.ApplyFrequency == value)
                    return;
                SettingsBase.ApplyFrequency = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(ApplyFrequency));
                RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
            }
        }
        public bool ApplyLowToEarthGround
        {
            get => SettingsBase.ApplyLowToEarthGround;
            set
            {
                if (SettingsBase.ApplyLowToEarthGround == value)
                    return;
                SettingsBase.ApplyLowToEarthGround = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(ApplyLowToEarthGround));
                RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
            }
        }
        public bool ApplyOutputShape
        {
            get => SettingsBase.ApplyShape;
            set
            {
                if (SettingsBase.ApplyShape == value)
                    return;
                SettingsBase.ApplyShape = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(ApplyOutputShape));
                RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
            }
        }
        public bool ApplyAcValueMode
        {
            get => SettingsBase.ApplyAcValueMode;
            set
            {
                if (SettingsBase.ApplyAcValueMode == value)
                    return;
                SettingsBase.ApplyAcValueMode = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(ApplyAcValueMode));
                // SetAcValueMode depends on this flag, so it is re-raised here as well; the
                // OutputShape setter does the same from the other side.
                RaisePropertyChanged(nameof(SetAcValueMode));
                RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
            }
        }
        /// <summary>
        /// True only when the AC value mode is marked to apply and the shape is Sine; for example,
        /// applying the mode with a Square shape gives false. It has no setter and is refreshed by
        /// the ApplyAcValueMode and OutputShape setters.
        /// </summary>
        public bool SetAcValueMode
        {
            get => ApplyAcValueMode && OutputShape == SourceShape.Sine;
        }
        public bool ApplyPhase
        {
            get => SettingsBase.ApplyPhase;
            set
            {
                if (SettingsBase.ApplyPhase == value)
                    return;
                SettingsBase.ApplyPhase = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(ApplyPhase));
                RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
            }
        }
        public bool ApplyRange
        {
            get => SettingsBase.ApplyRange;
            set
            {
                if (SettingsBase.ApplyRange == value)
                    return;
                SettingsBase.ApplyRange = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(ApplyRange));
                RaisePropertyChanged(nameof(ToggleRangesApplyIsChecked));
            }
        }
        public bool ApplyTriaxInnerShield
        {
            get => SettingsBase.ApplyTriaxInnerShield;
            set
            {
                if (SettingsBase.ApplyTriaxInnerShield == value)
                    return;
                SettingsBase.ApplyTriaxInnerShield = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(ApplyTriaxInnerShield));
                RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
            }
        }
        public bool ApplyVoltageCompliance
        {
            get => SettingsBase.ApplyVoltageCompliance;
            set
            {
                if (SettingsBase.ApplyVoltageCompliance == value)
                    return;
                SettingsBase.ApplyVoltageCompliance = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(ApplyVoltageCompliance));
                RaisePropertyChanged(nameof(ToggleLimitsApplyIsChecked));
            }
        }
        public bool AutoRangeEnabled
        {
            get => SettingsBase.AutoRangeEnabled;
            set
            {
                if (SettingsBase.AutoRangeEnabled == value)
                    return;
                SettingsBase.AutoRangeEnabled = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(AutoRangeEnabled));
            }
        }
        /// <summary>
        /// The at-finish flags and values belong to no group toggle, so their setters raise only
        /// their own name.
        /// </summary>
        public bool ApplyCurrentAmplitudeAtFinish
        {
            get => SettingsBase.ApplyCurrentAmplitudeAtFinish;
            set
            {
                if (SettingsBase.ApplyCurrentAmplitudeAtFinish == value)
                    return;
                SettingsBase.ApplyCurrentAmplitudeAtFinish = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(ApplyCurrentAmplitudeAtFinish));
            }
        }
        public bool ApplyOutputEnabledAtFinish
        {
            get => SettingsBase.ApplyOutputEnabledAtFinish;
            set
            {
                if (SettingsBase.ApplyOutputEnabledAtFinish == value)
                    return;
                SettingsBase.ApplyOutputEnabledAtFinish = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(ApplyOutputEnabledAtFinish));
            }
        }
        public double CurrentAmplitudeAtFinish
        {
            get => SettingsBase.CurrentAmplitudeAtFinish;
            set
            {
                // Doubles are compared through MathHelper.AreEqual instead of ==, and the same
                // check guards Current, CurrentDcOffset, Frequency, Phase, Range and
                // VoltageCompliance.
                if (MathHelper.AreEqual(SettingsBase.CurrentAmplitudeAtFinish, value))
                    return;
                SettingsBase.CurrentAmplitudeAtFinish = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(CurrentAmplitudeAtFinish));
            }
        }
        public bool OutputEnabledAtFinish
        {
            get => SettingsBase.OutputEnabledAtFinish;
            set
            {
                if (SettingsBase.OutputEnabledAtFinish == value)
                    return;
                SettingsBase.OutputEnabledAtFinish = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(OutputEnabledAtFinish));
            }
        }
        public List<KeyValuePair<string, double>> AvailableCurrentRanges { get; }
        public List<KeyValuePair<string, Enum>> AvailableOutputShapes { get; }
        public List<KeyValuePair<string, Enum>> AvailableAcValueModes { get; }
        public List<KeyValuePair<string, Enum>> AvailableTriaxInnerShields { get; }
        public double Current
        {
            get => SettingsBase.CurrentAmplitude;
            set
            {
                if (MathHelper.AreEqual(SettingsBase.CurrentAmplitude, value))
                    return;
                SettingsBase.CurrentAmplitude = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(Current));
            }
        }
        public double CurrentDcOffset
        {
            get => SettingsBase.CurrentDcOffset;
            set
            {
                if (MathHelper.AreEqual(SettingsBase.CurrentDcOffset, value))
                    return;
                SettingsBase.CurrentDcOffset = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(CurrentDcOffset));
            }
        }
        public double Frequency
        {
            get => SettingsBase.Frequency;
            set
            {
                if (MathHelper.AreEqual(SettingsBase.Frequency, value))
                    return;
                SettingsBase.Frequency = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(Frequency));
            }
        }
        public bool LowToEarthGround
        {
            get => SettingsBase.LowToEarthGround;
            set
            {
                if (SettingsBase.LowToEarthGround == value)
                    return;
                SettingsBase.LowToEarthGround = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(LowToEarthGround));
            }
        }
        public SourceShape OutputShape
        {
            get => SettingsBase.Shape;
            set
            {
                if (SettingsBase.Shape == value)
                    return;
                SettingsBase.Shape = value;
                SettingsBase.ValidateModel();
                // SetAcValueMode is re-raised because its result depends on whether the shape is
                // Sine; moving from Sine to any other shape turns it false even with
                // ApplyAcValueMode set.
                RaisePropertyChanged(nameof(SetAcValueMode));
                RaisePropertyChanged(nameof(OutputShape));
            }
        }
        public AcValueMode AcValueMode
        {
            get => SettingsBase.AcValueMode;
            set
            {
                if (SettingsBase.AcValueMode == value)
                    return;
                SettingsBase.AcValueMode = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(AcValueMode));
            }
        }
        public double Phase
        {
            get => SettingsBase.Phase;
            set
            {
                if (MathHelper.AreEqual(SettingsBase.Phase, value))
                    return;
                SettingsBase.Phase = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(Phase));
            }
        }
        /// <summary>
        /// Digit counts are read live from the user preferences and have no backing state here;
        /// UserPreferences_PropertyChanged re-announces them when the preference changes.
        /// </summary>
        public int PreferredCurrentDigits => userPreferences.PreferredCurrentDigits;
        public int PreferredVoltageDigits => userPreferences.PreferredVoltageDigits;
        public double Range
        {
            get => SettingsBase.Range;
            set
            {
                if (MathHelper.AreEqual(SettingsBase.Range, value))
                    return;
                SettingsBase.Range = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(Range));
            }
        }
        /// <summary>
        /// Read from the current settings object, so OnNavigatedTo raises it after swapping
        /// SettingsBase; nothing else here raises it.
        /// </summary>
        public bool SupportsAc => SettingsBase.SupportsAc;

        /// <summary>
        /// Tri-state summary for the limits group, which has a single flag, so the result follows
        /// ApplyVoltageCompliance. The setter treats null, the indeterminate checkbox state, as
        /// false. It re-raises itself because ApplyVoltageCompliance raises this toggle only when
        /// the flag actually changed.
        /// </summary>
        public bool? ToggleLimitsApplyIsChecked
        {
            get
            {
                if (ApplyVoltageCompliance)
                    return true;
                if (!ApplyVoltageCompliance)
                    return false;
                return null;
            }
            set
            {
                var valueNotNull = value ?? false;
                ApplyVoltageCompliance = valueNotNull;
                RaisePropertyChanged(nameof(ToggleLimitsApplyIsChecked));
            }
        }
        /// <summary>
        /// Which flags form the output group depends on the settings type. Ke6220Settings uses
        /// four: output enabled, current, triax inner shield and low to earth ground.
        /// Ke6221Settings uses those four plus shape, AC value mode, frequency, DC offset and
        /// phase. All set gives true, all clear gives false, and any mix gives null, the
        /// indeterminate state; for example, a 6220 with only ApplyOutputEnabled and ApplyCurrent
        /// set returns null. A Model of neither type also yields null.
        /// </summary>
        public bool? ToggleOutputApplyIsChecked
        {
            get
            {
                if (Model is Models.Ke6220Settings)
                {
                    if (ApplyOutputEnabled && ApplyCurrent &&
                        ApplyTriaxInnerShield && ApplyLowToEarthGround)
                        return true;
                    if (!ApplyOutputEnabled && !ApplyCurrent &&
                        !ApplyTriaxInnerShield && !ApplyLowToEarthGround)
                        return false;
                }
                if (Model is Models.Ke6221Settings)
                {
                    if (ApplyOutputEnabled && ApplyOutputShape && ApplyAcValueMode &&
                        ApplyCurrent && ApplyFrequency && ApplyCurrentDcOffset && ApplyPhase &&
                        ApplyTriaxInnerShield && ApplyLowToEarthGround)
                        return true;
                    if (!ApplyOutputEnabled && !ApplyOutputShape && !ApplyAcValueMode &&
                        !ApplyCurrent && !ApplyFrequency && !ApplyCurrentDcOffset && !ApplyPhase &&
                        !ApplyTriaxInnerShield && !ApplyLowToEarthGround)
                        return false;
                }
                return null;
            }
            set
            {
                // Null maps to false, so clicking through the indeterminate state clears the whole
                // group. Each flag is written through its own property, which skips unchanged
                // flags and otherwise validates and notifies; the final raise refreshes the toggle
                // even when no flag changed. A Model of neither type changes nothing.
                var valueNotNull = value ?? false;
                if (Model is Models.Ke6220Settings)
                {
                    ApplyOutputEnabled = valueNotNull;
                    ApplyCurrent = valueNotNull;
                    ApplyTriaxInnerShield = valueNotNull;
                    ApplyLowToEarthGround = valueNotNull;
                }
                if (Model is Models.Ke6221Settings)
                {
                    ApplyOutputEnabled = valueNotNull;
                    ApplyOutputShape = valueNotNull;
                    ApplyAcValueMode = valueNotNull;
                    ApplyCurrent = valueNotNull;
                    ApplyFrequency = valueNotNull;
                    ApplyCurrentDcOffset = valueNotNull;
                    ApplyPhase = valueNotNull;
                    ApplyTriaxInnerShield = valueNotNull;
                    ApplyLowToEarthGround = valueNotNull;
                }
                RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
            }
        }
        /// <summary>
        /// Summary of the ranges group: true when both auto-range and range are to be applied,
        /// false when neither is, and null when only one is.
        /// </summary>
        public bool? ToggleRangesApplyIsChecked
        {
            get
            {
                if (ApplyAutoRangeEnabled && ApplyRange)
                    return true;
                if (!ApplyAutoRangeEnabled && !ApplyRange)
                    return false;
                return null;
            }
            set
            {
                // Null is treated as false, and both flags are set the same way through their
                // property setters.
                var valueNotNull = value ?? false;
                ApplyAutoRangeEnabled = valueNotNull;
                ApplyRange = valueNotNull;
                RaisePropertyChanged(nameof(ToggleRangesApplyIsChecked));
            }
        }
        public TriaxInnerShield TriaxInnerShield
        {
            get => SettingsBase.TriaxInnerShield;
            set
            {
                if (SettingsBase.TriaxInnerShield == value)
                    return;
                SettingsBase.TriaxInnerShield = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(TriaxInnerShield));
            }
        }
        public double VoltageCompliance
        {
            get => SettingsBase.VoltageCompliance;
            set
            {
                if (MathHelper.AreEqual(SettingsBase.VoltageCompliance, value))
                    return;
                SettingsBase.VoltageCompliance = value;
                SettingsBase.ValidateModel();
                RaisePropertyChanged(nameof(VoltageCompliance));
            }
        }
        /// <summary>
        /// Null until OnNavigatedTo assigns it, yet every forwarding property dereferences it, so
        /// nothing bound here should be read before navigation. Assigning it does not by itself
        /// raise notifications for the forwarded properties.
        /// </summary>
        public Ke622XSettingsBase SettingsBase { get; set; }
        /// <summary>
        /// Takes the settings object from the "DeviceSettings" navigation parameter; the cast
        /// throws InvalidCastException if the parameter holds another type. The title becomes the
        /// device name plus " Settings", so a name "Bench source" gives "Bench source Settings".
        /// SupportsAc is raised before the base navigation logic runs, and the logger is resolved
        /// from the container on each navigation.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            var log = Prism.Ioc.ContainerLocator.Container.Resolve<ILoggerFacade>();
            log.Log("Ke622XSettingsBaseViewModel.OnNavigatedTo()", Category.Debug);
            SettingsBase = ((Ke622XSettingsBase)navigationContext.Parameters["DeviceSettings"]);
            Title = SettingsBase.Name + " Settings";

            RaisePropertyChanged(nameof(SupportsAc));
            base.OnNavigatedTo(navigationContext);
            log.Log("Finished navigating to Ke622XSettingsBaseViewModel", Category.Debug);
        }
        /// <summary>
        /// Re-raising the values as well as the digit count makes bound fields re-read them, so
        /// their displayed precision can follow the new preference. VoltageCompliance is re-raised
        /// for either preference, and other preference names fall through both checks.
        /// </summary>
        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(userPreferences.PreferredCurrentDigits)))
            {
                RaisePropertyChanged(nameof(PreferredCurrentDigits));
                RaisePropertyChanged(nameof(VoltageCompliance));
                RaisePropertyChanged(nameof(Current));
                RaisePropertyChanged(nameof(CurrentDcOffset));
                RaisePropertyChanged(nameof(CurrentAmplitudeAtFinish));
            }

            if (e.PropertyName.Equals(nameof(userPreferences.PreferredVoltageDigits)))
            {
                RaisePropertyChanged(nameof(PreferredVoltageDigits));
                RaisePropertyChanged(nameof(VoltageCompliance));
            }
        }
    }
}
