/*
 * Presents one instrument's settings model for editing in a settings tab and keeps the view in
 * step with it. Each value property reads and writes the Ki6487Settings object, calls
 * ValidateModel after every real change and raises PropertyChanged for the view. Most values have
 * a boolean Apply partner, and these partners fall into three groups (finish operations,
 * measurement, source). Each group has a nullable toggle that reports all-on, all-off or mixed,
 * and sets every member at once. OnNavigatedTo must assign Settings from the navigation parameters
 * before any bound property is read, and that assignment also rebuilds the choice lists used by
 * the view's selectors.
 */
using Prism.Events;
using PrisaDex.MLInfrastructure;
using System.Collections.Generic;
using System.ComponentModel;
using Prism.Ioc;
using Prism.Regions;
using MCSPlatformCommon.Interfaces;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using PrisaDex.MLInfrastructure.Interfaces;

namespace PrisaDex.ViewModels {
    /// <summary>
    /// Tab view model for one Ki6487Settings object, which it receives during navigation rather
    /// than through the constructor.
    /// </summary>
    public class Ki6487SettingsViewModel : DeviceSettingsTabViewModelBase {
        /// <summary>
        /// Shared preferences source for the display digit counts. It is read on every get and
        /// never copied.
        /// </summary>
        private readonly MCSPlatformCommon.Interfaces.IUserPreferences userPreferences;
        /// <summary>
        /// Backing model for every value and Apply property. It stays null until Settings is
        /// assigned, and the getters dereference it without a check, so reading any of them before
        /// OnNavigatedTo throws NullReferenceException.
        /// </summary>
        private Models.Ki6487Settings settings;

        /// <summary>
        /// The event aggregator and execution service go straight to the base class. Only the
        /// preferences are kept here.
        /// </summary>
        public Ki6487SettingsViewModel (IEventAggregator eventAggregator, IUserPreferences userPreferences, IGlobalExecutionService globalExecutionService) : base (eventAggregator, globalExecutionService) {
            this.userPreferences = userPreferences;
            // A weak subscription, so the longer-lived preferences object does not keep this view
            // model alive through the handler. Preference changes arrive in
            // UserPreferences_PropertyChanged.
            MLInfrastructure.Utilities.AddWeakPropertyChangedHandler (this.userPreferences, UserPreferences_PropertyChanged);
        }

        /// <summary>
        /// Tri-state summary of the two finish-operation Apply flags. It returns true when both are
        /// set, false when neither is set, and null when exactly one is set, which a three-state
        /// checkbox shows as indeterminate.
        /// </summary>
        public bool? ToggleFinishOperationsApplyIsChecked {
            get {
                // Both checks read through the Apply properties, which read the model, so the
                // result is always computed live and never stored.
                if (ApplyAmplitudeAtFinish && ApplyOutputEnabledAtFinish) {
                    return true;
                }
                if (!ApplyAmplitudeAtFinish && !ApplyOutputEnabledAtFinish) {
                    return false;
                }
                //must ne indeterminate
                return null;
            }
            set {
                // A null from the view, such as a three-state checkbox cycling to indeterminate,
                // is treated as false, so it clears both flags rather than leaving them mixed.
                bool val = value ?? false;
                ApplyAmplitudeAtFinish = val;
                ApplyOutputEnabledAtFinish = val;
                // Raised once more after the loop because the member setters only notify when
                // their value actually changes. If both flags already equal val, this line is the
                // only notification the view receives.
                RaisePropertyChanged (nameof (ToggleFinishOperationsApplyIsChecked));
            }
        }

        /// <summary>
        /// Apply flag for the amplitude-at-finish value. Its setter also notifies the finish
        /// toggle, because flipping one flag can move that toggle between true, false and null.
        /// </summary>
        public bool ApplyAmplitudeAtFinish {
            get {
                return settings.ApplyAmplitudeAtFinish;
            }
            set {
                // The equality guard skips validation and notification when the value is
                // unchanged, which stops binding loops from re-raising events.
                if (settings.ApplyAmplitudeAtFinish != value) {
                    settings.ApplyAmplitudeAtFinish = value;
                    // The model is validated after the write, so any validation result reflects
                    // the new value and not the old one.
                    settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyAmplitudeAtFinish));
                    // The group toggle is derived from this flag, so it must be re-raised. Without
                    // this, a checkbox bound to the toggle would show a stale state after a single
                    // flag changes.
                    RaisePropertyChanged (nameof (ToggleFinishOperationsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Double-valued setters compare with MathHelper.AreEqual instead of !=. A value that the
        /// helper judges equal to the current one is therefore not written, validated or announced.
        /// </summary>
        public double AmplitudeAtFinish {
            get {
                return settings.AmplitudeAtFinish;
            }
            set {
                if (!MathHelper.AreEqual (settings.AmplitudeAtFinish, value)) {
                    settings.AmplitudeAtFinish = value;
                    settings.ValidateModel ();
                    RaisePropertyChanged (nameof (AmplitudeAtFinish));
                }
            }
        }

        /// <summary>
        /// Second member of the finish group. Like ApplyAmplitudeAtFinish, it notifies
        /// ToggleFinishOperationsApplyIsChecked as well as itself.
        /// </summary>
        public bool ApplyOutputEnabledAtFinish {
            get {
                return settings.ApplyOutputEnabledAtFinish;
            }
            set {
                if (settings.ApplyOutputEnabledAtFinish != value) {
                    settings.ApplyOutputEnabledAtFinish = value;
                    settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyOutputEnabledAtFinish));
                    RaisePropertyChanged (nameof (ToggleFinishOperationsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Value paired with ApplyOutputEnabledAtFinish. Changing the value does not touch any
        /// toggle, because toggles summarise only the Apply flags.
        /// </summary>
        public bool OutputEnabledAtFinish {
            get {
                return settings.OutputEnabledAtFinish;
            }
            set {
                if (settings.OutputEnabledAtFinish != value) {
                    settings.OutputEnabledAtFinish = value;
                    settings.ValidateModel ();
                    RaisePropertyChanged (nameof (OutputEnabledAtFinish));
                }
            }
        }

        /// <summary>
        /// From here on, properties go through the Settings property rather than the field. Both
        /// refer to the same object, because the Settings getter returns the field unchanged.
        /// </summary>
        public bool ApplyCurrentMeasurementAutoRangeLowerLimit {
            get { return Settings.ApplyCurrentMeasurementAutoRangeLowerLimit; }
            set {
                if (Settings.ApplyCurrentMeasurementAutoRangeLowerLimit != value) {
                    Settings.ApplyCurrentMeasurementAutoRangeLowerLimit = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyCurrentMeasurementAutoRangeLowerLimit));
                    // Every flag in the measurement group re-raises the measurement toggle. There
                    // are twelve members, matching the twelve flags tested in
                    // ToggleMeasurementSettingsApplyIsChecked.
                    RaisePropertyChanged (nameof (ToggleMeasurementSettingsApplyIsChecked));
                }
            }
        }

        public bool ApplyCurrentMeasurementAutoRangeUpperLimit {
            get { return Settings.ApplyCurrentMeasurementAutoRangeUpperLimit; }
            set {
                if (Settings.ApplyCurrentMeasurementAutoRangeUpperLimit != value) {
                    Settings.ApplyCurrentMeasurementAutoRangeUpperLimit = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyCurrentMeasurementAutoRangeUpperLimit));
                    RaisePropertyChanged (nameof (ToggleMeasurementSettingsApplyIsChecked));
                }
            }
        }

        public bool ApplyCurrentMeasurementRange {
            get { return Settings.ApplyCurrentMeasurementRange; }
            set {
                if (Settings.ApplyCurrentMeasurementRange != value) {
                    Settings.ApplyCurrentMeasurementRange = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyCurrentMeasurementRange));
                    RaisePropertyChanged (nameof (ToggleMeasurementSettingsApplyIsChecked));
                }
            }
        }

        public bool ApplyDigitalFilterCount {
            get { return Settings.ApplyDigitalFilterCount; }
            set {
                if (Settings.ApplyDigitalFilterCount != value) {
                    Settings.ApplyDigitalFilterCount = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyDigitalFilterCount));
                    RaisePropertyChanged (nameof (ToggleMeasurementSettingsApplyIsChecked));
                }
            }
        }

        public bool ApplyDigitalFilterEnabled {
            get { return Settings.ApplyDigitalFilterEnabled; }
            set {
                if (Settings.ApplyDigitalFilterEnabled != value) {
                    Settings.ApplyDigitalFilterEnabled = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyDigitalFilterEnabled));
                    RaisePropertyChanged (nameof (ToggleMeasurementSettingsApplyIsChecked));
                }
            }
        }

        public bool ApplyDigitalFilterType {
            get { return Settings.ApplyDigitalFilterType; }
            set {
                if (Settings.ApplyDigitalFilterType != value) {
                    Settings.ApplyDigitalFilterType = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyDigitalFilterType));
                    RaisePropertyChanged (nameof (ToggleMeasurementSettingsApplyIsChecked));
                }
            }
        }

        public bool ApplyEnableAnalogFilterDamping {
            get { return Settings.ApplyEnableAnalogFilterDamping; }
            set {
                if (Settings.ApplyEnableAnalogFilterDamping != value) {
                    Settings.ApplyEnableAnalogFilterDamping = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyEnableAnalogFilterDamping));
                    RaisePropertyChanged (nameof (ToggleMeasurementSettingsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Interlock belongs to the source group, not the measurement group. This is why it
        /// notifies ToggleSourceSettingsApplyIsChecked.
        /// </summary>
        public bool ApplyInterlockEnabled {
            get { return Settings.ApplyInterlockEnabled; }
            set {
                if (Settings.ApplyInterlockEnabled != value) {
                    Settings.ApplyInterlockEnabled = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyInterlockEnabled));
                    // A new source-group flag must be added here, to both conditions of the source
                    // toggle getter and to its setter. Otherwise the toggle's state and its
                    // set-all behaviour drift apart.
                    RaisePropertyChanged (nameof (ToggleSourceSettingsApplyIsChecked));
                }
            }
        }

        public bool ApplyMeasureFunction {
            get { return Settings.ApplyMeasureFunction; }
            set {
                if (Settings.ApplyMeasureFunction != value) {
                    Settings.ApplyMeasureFunction = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyMeasureFunction));
                    RaisePropertyChanged (nameof (ToggleMeasurementSettingsApplyIsChecked));
                }
            }
        }

        public bool ApplyMedianFilterEnabled {
            get { return Settings.ApplyMedianFilterEnabled; }
            set {
                if (Settings.ApplyMedianFilterEnabled != value) {
                    Settings.ApplyMedianFilterEnabled = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyMedianFilterEnabled));
                    RaisePropertyChanged (nameof (ToggleMeasurementSettingsApplyIsChecked));
                }
            }
        }

        public bool ApplyMedianFilterRank {
            get { return Settings.ApplyMedianFilterRank; }
            set {
                if (Settings.ApplyMedianFilterRank != value) {
                    Settings.ApplyMedianFilterRank = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyMedianFilterRank));
                    RaisePropertyChanged (nameof (ToggleMeasurementSettingsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Source-group flag for the output state, separate from ApplyOutputEnabledAtFinish, which
        /// belongs to the finish group.
        /// </summary>
        public bool ApplyOutputEnabled {
            get { return Settings.ApplyOutputEnabled; }
            set {
                if (Settings.ApplyOutputEnabled != value) {
                    Settings.ApplyOutputEnabled = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyOutputEnabled));
                    RaisePropertyChanged (nameof (ToggleSourceSettingsApplyIsChecked));
                }
            }
        }

        public bool ApplyVoltageAmplitude {
            get { return Settings.ApplyVoltageAmplitude; }
            set {
                if (Settings.ApplyVoltageAmplitude != value) {
                    Settings.ApplyVoltageAmplitude = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyVoltageAmplitude));
                    RaisePropertyChanged (nameof (ToggleSourceSettingsApplyIsChecked));
                }
            }
        }

        public bool ApplyVoltageSourceCurrentLimit {
            get { return Settings.ApplyVoltageSourceCurrentLimit; }
            set {
                if (Settings.ApplyVoltageSourceCurrentLimit != value) {
                    Settings.ApplyVoltageSourceCurrentLimit = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyVoltageSourceCurrentLimit));
                    RaisePropertyChanged (nameof (ToggleSourceSettingsApplyIsChecked));
                }
            }
        }

        public bool ApplyDisableOnCompliance {
            get { return Settings.ApplyDisableOnCompliance; }
            set {
                if (Settings.ApplyDisableOnCompliance != value) {
                    Settings.ApplyDisableOnCompliance = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyDisableOnCompliance));
                    RaisePropertyChanged (nameof (ToggleSourceSettingsApplyIsChecked));
                }
            }
        }

        public bool ApplyVoltageSourceRangeInVolts {
            get { return Settings.ApplyVoltageSourceRangeInVolts; }
            set {
                if (Settings.ApplyVoltageSourceRangeInVolts != value) {
                    Settings.ApplyVoltageSourceRangeInVolts = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyVoltageSourceRangeInVolts));
                    RaisePropertyChanged (nameof (ToggleSourceSettingsApplyIsChecked));
                }
            }
        }

        public bool ApplyZeroCheckEnabled {
            get { return Settings.ApplyZeroCheckEnabled; }
            set {
                if (Settings.ApplyZeroCheckEnabled != value) {
                    Settings.ApplyZeroCheckEnabled = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyZeroCheckEnabled));
                    RaisePropertyChanged (nameof (ToggleMeasurementSettingsApplyIsChecked));
                }
            }
        }

        public bool ApplyZeroCorrectionEnabled {
            get { return Settings.ApplyZeroCorrectionEnabled; }
            set {
                if (Settings.ApplyZeroCorrectionEnabled != value) {
                    Settings.ApplyZeroCorrectionEnabled = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ApplyZeroCorrectionEnabled));
                    RaisePropertyChanged (nameof (ToggleMeasurementSettingsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Display-name and value pairs for the view's selectors. They are replaced on each
        /// Settings assignment by BuildEnumLists and stay null until then.
        /// </summary>
        public List<KeyValuePair<string, DigitalFilterType>> AvailableDigitalFilterTypes { get; private set; }

        public List<KeyValuePair<string, MCSPlatformCommon.Drivers.MeasureFunction>> AvailableMeasureFunctions { get; private set; }

        /// <summary>
        /// Current ranges in amperes, with an Auto range entry carried as NaN.
        /// </summary>
        public List<KeyValuePair<string, double>> AvailableMeasurementRanges { get; private set; }

        public List<KeyValuePair<string, double>> AvailableVoltageSourceRanges { get; private set; }

        /// <summary>
        /// The same ranges as AvailableMeasurementRanges but without Auto range, used as choices
        /// for the auto-range lower and upper limits.
        /// </summary>
        public List<KeyValuePair<string, double>> AvailableRangeLimits { get; private set; }

        /// <summary>
        /// Holds a value in amperes chosen from AvailableRangeLimits. The setter does not check it
        /// against the upper limit; any such check is left to ValidateModel.
        /// </summary>
        public double CurrentMeasurementAutoRangeLowerLimit {
            get { return Settings.CurrentMeasurementAutoRangeLowerLimit; }
            set {
                if (!MathHelper.AreEqual (Settings.CurrentMeasurementAutoRangeLowerLimit, value)) {
                    Settings.CurrentMeasurementAutoRangeLowerLimit = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (CurrentMeasurementAutoRangeLowerLimit));
                }
            }
        }

        public double CurrentMeasurementAutoRangeUpperLimit {
            get { return Settings.CurrentMeasurementAutoRangeUpperLimit; }
            set {
                if (!MathHelper.AreEqual (Settings.CurrentMeasurementAutoRangeUpperLimit, value)) {
                    Settings.CurrentMeasurementAutoRangeUpperLimit = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (CurrentMeasurementAutoRangeUpperLimit));
                }
            }
        }

        /// <summary>
        /// Can hold NaN when Auto range is selected from AvailableMeasurementRanges, so code that
        /// reads this value must allow for a non-finite range.
        /// </summary>
        public double CurrentMeasurementRange {
            get { return Settings.CurrentMeasurementRange; }
            set {
                if (!MathHelper.AreEqual (Settings.CurrentMeasurementRange, value)) {
                    Settings.CurrentMeasurementRange = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (CurrentMeasurementRange));
                }
            }
        }

        /// <summary>
        /// Integer setters use plain != since there is no rounding concern. A zero or negative
        /// count is stored as given, and only ValidateModel looks at it.
        /// </summary>
        public int DigitalFilterCount {
            get { return Settings.DigitalFilterCount; }
            set {
                if (Settings.DigitalFilterCount != value) {
                    Settings.DigitalFilterCount = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (DigitalFilterCount));
                }
            }
        }

        public bool DigitalFilterEnabled {
            get { return Settings.DigitalFilterEnabled; }
            set {
                if (Settings.DigitalFilterEnabled != value) {
                    Settings.DigitalFilterEnabled = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (DigitalFilterEnabled));
                }
            }
        }

        public DigitalFilterType DigitalFilterType {
            get { return Settings.DigitalFilterType; }
            set {
                if (Settings.DigitalFilterType != value) {
                    Settings.DigitalFilterType = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (DigitalFilterType));
                }
            }
        }

        public bool EnableAnalogFilterDamping {
            get { return Settings.EnableAnalogFilterDamping; }
            set {
                if (Settings.EnableAnalogFilterDamping != value) {
                    Settings.EnableAnalogFilterDamping = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (EnableAnalogFilterDamping));
                }
            }
        }

        public bool InterlockEnabled {
            get { return Settings.InterlockEnabled; }
            set {
                if (Settings.InterlockEnabled != value) {
                    Settings.InterlockEnabled = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (InterlockEnabled));
                }
            }
        }

        public MCSPlatformCommon.Drivers.MeasureFunction MeasureFunction {
            get { return Settings.MeasureFunction; }
            set {
                if (Settings.MeasureFunction != value) {
                    Settings.MeasureFunction = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (MeasureFunction));
                }
            }
        }

        public bool MedianFilterEnabled {
            get { return Settings.MedianFilterEnabled; }
            set {
                if (Settings.MedianFilterEnabled != value) {
                    Settings.MedianFilterEnabled = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (MedianFilterEnabled));
                }
            }
        }

        /// <summary>
        /// Stored without a range check here. Acceptable ranks are left to the model's validation.
        /// </summary>
        public int MedianFilterRank {
            get { return Settings.MedianFilterRank; }
            set {
                if (Settings.MedianFilterRank != value) {
                    Settings.MedianFilterRank = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (MedianFilterRank));
                }
            }
        }

        public bool OutputEnabled {
            get { return Settings.OutputEnabled; }
            set {
                if (Settings.OutputEnabled != value) {
                    Settings.OutputEnabled = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (OutputEnabled));
                }
            }
        }

        /// <summary>
        /// Read-only pass-through to the preferences, re-announced from
        /// UserPreferences_PropertyChanged so bound formatting updates when the preference changes.
        /// </summary>
        public int PreferredCurrentDigits {
            get {
                return userPreferences.PreferredCurrentDigits;
            }
        }

        public int PreferredVoltageDigits {
            get {
                return userPreferences.PreferredVoltageDigits;
            }
        }

        /// <summary>
        /// Assigning a new model raises no PropertyChanged for the value properties. A caller that
        /// swaps models needs to trigger a refresh itself, as OnNavigatedTo does only for
        /// SupportsAc.
        /// </summary>
        public Models.Ki6487Settings Settings {
            get {
                return settings;
            }
            set {
                settings = value;
                // The lists are rebuilt on every assignment, including reassignment of the same
                // object. Their contents are fixed, so each rebuild produces equal lists in new
                // instances.
                BuildEnumLists ();
            }
        }

        /// <summary>
        /// Read-only and derived from the model, so it has no setter to notify. OnNavigatedTo
        /// raises it by hand after the model arrives.
        /// </summary>
        public bool SupportsAc {
            get { return Settings.SupportsAc; }
        }

        /// <summary>
        /// Summarises twelve flags. For example, with ApplyMeasureFunction and
        /// ApplyZeroCheckEnabled true and the other ten false, neither test passes and the result
        /// is null.
        /// </summary>
        public bool? ToggleMeasurementSettingsApplyIsChecked {
            get {
                if (ApplyMeasureFunction &&
                    ApplyZeroCheckEnabled &&
                    ApplyZeroCorrectionEnabled &&
                    ApplyCurrentMeasurementRange &&
                    ApplyCurrentMeasurementAutoRangeLowerLimit &&
                    ApplyCurrentMeasurementAutoRangeUpperLimit &&
                    ApplyEnableAnalogFilterDamping &&
                    ApplyDigitalFilterEnabled &&
                    ApplyDigitalFilterType &&
                    ApplyDigitalFilterCount &&
                    ApplyMedianFilterEnabled &&
                    ApplyMedianFilterRank) {
                    return true;
                }
                // The all-false test is separate from the all-true test. Any mix of true and false
                // values falls through both tests to the null return.
                if (!ApplyMeasureFunction &&
                    !ApplyZeroCheckEnabled &&
                    !ApplyZeroCorrectionEnabled &&
                    !ApplyCurrentMeasurementRange &&
                    !ApplyCurrentMeasurementAutoRangeLowerLimit &&
                    !ApplyCurrentMeasurementAutoRangeUpperLimit &&
                    !ApplyEnableAnalogFilterDamping &&
                    !ApplyDigitalFilterEnabled &&
                    !ApplyDigitalFilterType &&
                    !ApplyDigitalFilterCount &&
                    !ApplyMedianFilterEnabled &&
                    !ApplyMedianFilterRank) {
                    return false;
                }
                //must ne indeterminate
                return null;
            }
            set {
                // Each assignment below can raise its own notifications plus a toggle
                // notification, so one click can raise up to 24 events before the final one.
                bool val = value ?? false;
                ApplyMeasureFunction = val;
                ApplyZeroCheckEnabled = val;
                ApplyZeroCorrectionEnabled = val;
                ApplyCurrentMeasurementRange = val;
                ApplyCurrentMeasurementAutoRangeLowerLimit = val;
                ApplyCurrentMeasurementAutoRangeUpperLimit = val;
                ApplyEnableAnalogFilterDamping = val;
                ApplyDigitalFilterEnabled = val;
                ApplyDigitalFilterType = val;
                ApplyDigitalFilterCount = val;
                ApplyMedianFilterEnabled = val;
                ApplyMedianFilterRank = val;
                // Guarantees one notification even when every member already held val. This covers
                // the case where null arrives and all flags were already false.
                RaisePropertyChanged (nameof (ToggleMeasurementSettingsApplyIsChecked));
            }
        }

        /// <summary>
        /// Source-group counterpart of the measurement toggle, covering six flags. For example,
        /// with only ApplyVoltageAmplitude and ApplyOutputEnabled set, it returns null.
        /// </summary>
        public bool? ToggleSourceSettingsApplyIsChecked {
            get {
                if (ApplyVoltageSourceRangeInVolts &&
                    ApplyVoltageSourceCurrentLimit &&
                    ApplyDisableOnCompliance &&
                    ApplyInterlockEnabled &&
                    ApplyVoltageAmplitude &&
                    ApplyOutputEnabled) {
                    return true;
                }
                if (
                    !ApplyVoltageSourceRangeInVolts &&
                    !ApplyVoltageSourceCurrentLimit &&
                    !ApplyDisableOnCompliance &&
                    !ApplyInterlockEnabled &&
                    !ApplyVoltageAmplitude &&
                    !ApplyOutputEnabled) {
                    return false;
                }
                //must ne indeterminate
                return null;
            }
            set {
                bool val = value ?? false;
                ApplyVoltageSourceRangeInVolts = val;
                ApplyVoltageSourceCurrentLimit = val;
                ApplyDisableOnCompliance = val;
                ApplyInterlockEnabled = val;
                ApplyVoltageAmplitude = val;
                ApplyOutputEnabled = val;
                RaisePropertyChanged (nameof (ToggleSourceSettingsApplyIsChecked));
            }
        }

        /// <summary>
        /// Voltage value in volts. It is not limited against VoltageSourceRangeInVolts here, so any
        /// such relation is left to ValidateModel.
        /// </summary>
        public double VoltageAmplitude {
            get { return Settings.VoltageAmplitude; }
            set {
                if (!MathHelper.AreEqual (Settings.VoltageAmplitude, value)) {
                    Settings.VoltageAmplitude = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (VoltageAmplitude));
                }
            }
        }

        public double VoltageSourceCurrentLimit {
            get { return Settings.VoltageSourceCurrentLimit; }
            set {
                if (!MathHelper.AreEqual (Settings.VoltageSourceCurrentLimit, value)) {
                    Settings.VoltageSourceCurrentLimit = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (VoltageSourceCurrentLimit));
                }
            }
        }

        public bool DisableOnCompliance {
            get { return Settings.DisableOnCompliance; }
            set {
                if (Settings.DisableOnCompliance != value) {
                    Settings.DisableOnCompliance = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (DisableOnCompliance));
                }
            }
        }

        /// <summary>
        /// Expected to match one of AvailableVoltageSourceRanges (10, 50 or 500 V), but the setter
        /// accepts any double.
        /// </summary>
        public double VoltageSourceRangeInVolts {
            get { return Settings.VoltageSourceRangeInVolts; }
            set {
                if (!MathHelper.AreEqual (Settings.VoltageSourceRangeInVolts, value)) {
                    Settings.VoltageSourceRangeInVolts = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (VoltageSourceRangeInVolts));
                }
            }
        }

        public bool ZeroCheckEnabled {
            get { return Settings.ZeroCheckEnabled; }
            set {
                if (Settings.ZeroCheckEnabled != value) {
                    Settings.ZeroCheckEnabled = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ZeroCheckEnabled));
                }
            }
        }

        public bool ZeroCorrectionEnabled {
            get { return Settings.ZeroCorrectionEnabled; }
            set {
                if (Settings.ZeroCorrectionEnabled != value) {
                    Settings.ZeroCorrectionEnabled = value;
                    Settings.ValidateModel ();
                    RaisePropertyChanged (nameof (ZeroCorrectionEnabled));
                }
            }
        }

        /// <summary>
        /// Entry point that attaches the model. It must run before the view reads any bound
        /// property, because the model field starts out null.
        /// </summary>
        public override void OnNavigatedTo (NavigationContext navigationContext) {
            var logger = ContainerLocator.Container.Resolve<ILoggerFacade> ();
            logger.Log ("Ki6487SettingsViewModel.OnNavigatedTo()", MLInfrastructure.Enums.Category.Debug);

            // The direct cast throws InvalidCastException if the DeviceSettings parameter holds
            // some other type. Assigning through the property, rather than the field, is what
            // builds the choice lists.
            Settings = (Models.Ki6487Settings)navigationContext.Parameters ["DeviceSettings"];
            Title = Settings.Name + " Settings";
            // SupportsAc has no setter of its own that could notify, so the view is told here to
            // re-read it once the new model is present.
            RaisePropertyChanged (nameof (SupportsAc));

            // The base handler runs after Settings and Title are set, so its navigation handling
            // sees this tab's model and title.
            base.OnNavigatedTo (navigationContext);
            logger.Log ("Finished navigating to Ki6487SettingsViewModel", MLInfrastructure.Enums.Category.Debug);
        }

        /// <summary>
        /// Fills the selector lists with fixed entries. None of the entries depend on the model's
        /// contents, although the method only runs when a model is assigned.
        /// </summary>
        private void BuildEnumLists () {
            AvailableMeasureFunctions = new List<KeyValuePair<string, MCSPlatformCommon.Drivers.MeasureFunction>> {
                new KeyValuePair<string, MCSPlatformCommon.Drivers.MeasureFunction> ("Current", MCSPlatformCommon.Drivers.MeasureFunction.Current),
                new KeyValuePair<string, MCSPlatformCommon.Drivers.MeasureFunction> ("Resistance", MCSPlatformCommon.Drivers.MeasureFunction.Resistance)
            };

            // Values are in amperes and run from largest to smallest. For example, 200 μA is
            // 0.0002 A and 2 nA is 0.000000002 A.
            AvailableMeasurementRanges = new List<KeyValuePair<string, double>> {
                new KeyValuePair<string, double> ("Auto range", double.NaN),
                new KeyValuePair<string, double> ("20 mA", 0.020),
                new KeyValuePair<string, double> ("2 mA", 0.002),
                new KeyValuePair<string, double> ("200 μA", 0.0002),
                new KeyValuePair<string, double> ("20 μA", 0.00002),
                new KeyValuePair<string, double> ("2 μA", 0.000002),
                new KeyValuePair<string, double> ("200 nA", 0.00000020),
                new KeyValuePair<string, double> ("20 nA", 0.00000002),
                new KeyValuePair<string, double> ("2 nA", 0.000000002)
            };

            // Built by copying the measurement list, so the range limits always offer the same
            // concrete ranges as the range selector.
            AvailableRangeLimits = new List<KeyValuePair<string, double>> ();
            AvailableRangeLimits.AddRange (AvailableMeasurementRanges);
            // Index 0 is the NaN Auto range entry, so removing it leaves the eight fixed ranges
            // from 20 mA down to 2 nA. This relies on Auto range staying first in the list.
            AvailableRangeLimits.RemoveAt (0);

            AvailableDigitalFilterTypes = new List<KeyValuePair<string, DigitalFilterType>> {
                new KeyValuePair<string, DigitalFilterType> ("Moving", DigitalFilterType.Moving),
                new KeyValuePair<string, DigitalFilterType> ("Repeating", DigitalFilterType.Repeating)
            };

            // Voltage source ranges in volts, with display names matching the numbers.
            AvailableVoltageSourceRanges = new List<KeyValuePair<string, double>> {
                new KeyValuePair<string, double> ("10 V", 10),
                new KeyValuePair<string, double> ("50 V", 50),
                new KeyValuePair<string, double> ("500 V", 500)
            };
        }

        /// <summary>
        /// Forwards preference changes under the same name. This works because this class's
        /// property names match those used by the preferences object, which is why nameof of the
        /// local properties is compared against the incoming name.
        /// </summary>
        private void UserPreferences_PropertyChanged (object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName.Equals (nameof (PreferredCurrentDigits))) {
                RaisePropertyChanged (nameof (PreferredCurrentDigits));
            }
            if (e.PropertyName.Equals (nameof (PreferredVoltageDigits))) {
                RaisePropertyChanged (nameof (PreferredVoltageDigits));
            }
        }
    }
}
