/*
 * Models a sequence step that configures one Keithley 6487 instrument and turns its settings into
 * script code. The node holds a single Ki6487Settings object, mirrored as its only child model,
 * and at most one selected device in DeviceMetadata. The selected device sets both the title and
 * the instrument name written into the script. BuildScript adds a call to a per-node subroutine
 * and fills that subroutine with one assignment for each setting whose Apply flag is set.
 * Validation goes through Ki6487ConfigurationNodeValidator, and Copy builds a new node from a Copy
 * of the settings and of the device metadata.
 */
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MeasurementSteps.Validators;
using PrisaDex.Models;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MCSPlatform.Resources;
using PrisaDex.MCSPlatform.Sequence;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using static System.FormattableString;

namespace PrisaDex.MeasurementSteps
{
    [DataContract(Namespace = "")]
    public class Ki6487ConfigurationNode : Node
    {
        public const string TitleText = "Keithley 6487 Picoammeter and Voltage Source Configuration";
        private readonly Ki6487ConfigurationNodeValidator validator;
        private Ki6487Settings settings;

        public Ki6487ConfigurationNode()
        {
            // Assigned through the property rather than the field so the new settings also become
            // the node's child model.
            Settings = new Ki6487Settings();
            validator = new Ki6487ConfigurationNodeValidator();
            // Name starts as TitleText and is the title shown until a device is selected.
            Name = TitleText;
            IsBranchNode = false;
            Icon = ImageResourceLoader.LoadBitmapFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");
        }

        public override string Title
        {
            get
            {
                // With a device named Bench A, the title reads 'Bench A' Configuration; with no
                // device, it falls back to Name.
                return DeviceMetadata.Count > 0 ? "'" + DeviceMetadata.First().Name + "' Configuration" : Name;
            }
        }

        public string DefaultInstrumentName => "KI6487";

        /// <summary>
        /// True when the current settings equal a freshly constructed Ki6487Settings.
        /// </summary>
        public bool IsDefault => Settings.Equals(new Ki6487Settings());

        public DeviceInfo SelectedInstrument
        {
            get { return DeviceMetadata.FirstOrDefault(); }
            set
            {
                // Clearing first keeps at most one device in DeviceMetadata; a null value leaves
                // it empty, which the validator reports as no instrument selected.
                DeviceMetadata.Clear();
                if (value != null)
                {
                    DeviceMetadata.Add(value);
                }

                ValidateModel();

                RaisePropertyChanged("SelectedInstrument");
                // Title is raised too because it is derived from the first device entry.
                RaisePropertyChanged("Title");
            }
        }

        [DataMember]
        public Ki6487Settings Settings
        {
            get { return settings; }
            set
            {
                settings = value;
                // The child models are rebuilt so they hold exactly the current settings object
                // and no stale one.
                ChildModels.Clear();
                ChildModels.Add(settings);
                RaisePropertyChanged("Settings");
            }
        }

        /// <summary>
        /// This name is the object prefix on every generated line: the selected device's name, or
        /// KI6487 when none is chosen.
        /// </summary>
        protected string InstrumentName => SelectedInstrument?.Name ?? DefaultInstrumentName;

        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // The subroutine name always uses the default name plus ScriptFriendlyAddress, so it
            // stays ConfigureKI6487_<address>() even when a differently named device is selected.
            // The address part keeps each node's subroutine separate.
            var subroutineName = "Configure" + DefaultInstrumentName + "_" + ScriptFriendlyAddress + "()";
            // Only the call goes into the node's own code; the body is appended to the shared
            // subroutine section.
            scriptBuilder.NodeCode.AppendLine("Call " + subroutineName);
            var subRoutines = scriptBuilder.Subroutines;
            subRoutines.AppendLine();
            subRoutines.AppendLine("Sub " + subroutineName);
            // The indent is raised only around the body so the setting lines sit inside Sub and
            // End Sub. UnIndent must follow to restore the level for later nodes.
            scriptBuilder.Indent();
            BuildScriptApplySettings(subRoutines, scriptBuilder.CurrentIndent);
            scriptBuilder.UnIndent();
            subRoutines.AppendLine("End Sub");
        }

        /// <summary>
        /// Name and Id from the object initializer overwrite the constructor's defaults. Settings
        /// is assigned through its setter, so the copy's child models hold the copied settings.
        /// </summary>
        public Ki6487ConfigurationNode Copy()
        {
            var node = new Ki6487ConfigurationNode
            {
                Id = Id,
                Name = Name,
                Settings = (Ki6487Settings)Settings.Copy()
            };
            node.DeviceMetadata.AddRange(DeviceMetadata.Copy());
            node.Validate();
            return node;
        }

        public override Node CopyNode()
        {
            return Copy();
        }

        /// <summary>
        /// Base equality is checked first, and the Settings comparison is added on top of it.
        /// </summary>
        public override bool Equals(Node model)
        {
            if (!base.Equals(model))
            {
                return false;
            }

            var other = (Ki6487ConfigurationNode)model;

            return Settings.Equals(other.Settings);
        }

        public bool Equals(Ki6487ConfigurationNode other)
        {
            // Routes through the Node overload so both overloads always give the same answer.
            return Equals((Node)other);
        }

        /// <summary>
        /// Writes settings in a fixed order, with OutputEnabled last. A line is written only when
        /// that setting's Apply flag is set, so a node with every flag off yields an empty
        /// subroutine.
        /// </summary>
        protected void BuildScriptApplySettings(StringBuilder subRoutines, ushort currentIndent)
        {
            if (Settings.ApplyMeasureFunction)
            {
                // Enum values are written as TypeName.Member, for example KI6487.MeasureFunction =
                // MeasureFunction.<member>.
                var command = $"{InstrumentName}.{nameof(Ki6487Driver.MeasureFunction)} = {nameof(MeasureFunction)}.{Settings.MeasureFunction}";
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyZeroCheckEnabled)
            {
                var command = $"{InstrumentName}.{nameof(Ki6487Driver.ZeroCheckEnabled)} = {Settings.ZeroCheckEnabled.ToVb()}";
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyZeroCorrectionEnabled)
            {
                var command = $"{InstrumentName}.{nameof(Ki6487Driver.ZeroCorrectionEnabled)} = {Settings.ZeroCorrectionEnabled.ToVb()}";
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyCurrentMeasurementRange)
            {
                // When auto-range is on, only the auto-range flag is written and
                // CurrentMeasurementRange is ignored. When it is off, the fixed range is written
                // instead, such as KI6487.CurrentMeasurementRange = 0.002.
                var command = Settings.CurrentMeasurementAutoRangeEnabled ?
                    $"{InstrumentName}.{nameof(Ki6487Driver.CurrentMeasurementAutoRangeEnabled)} = {"True"}" :
                    Invariant($"{InstrumentName}.{nameof(Ki6487Driver.CurrentMeasurementRange)} = {Settings.CurrentMeasurementRange}");
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyCurrentMeasurementAutoRangeUpperLimit)
            {
                // Invariant formats numbers with the invariant culture, so 2.5 stays 2.5 in the
                // script even under a culture that would print 2,5.
                var command =
                    Invariant($"{InstrumentName}.{nameof(Ki6487Driver.CurrentMeasurementAutoRangeUpperLimit)} = {Settings.CurrentMeasurementAutoRangeUpperLimit}");
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyCurrentMeasurementAutoRangeLowerLimit)
            {
                var command =
                    Invariant($"{InstrumentName}.{nameof(Ki6487Driver.CurrentMeasurementAutoRangeLowerLimit)} = {Settings.CurrentMeasurementAutoRangeLowerLimit}");
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyVoltageSourceRangeInVolts)
            {
                var command =
                    Invariant($"{InstrumentName}.{nameof (Ki6487Driver.VoltageSourceRangeInVolts)} = {Settings.VoltageSourceRangeInVolts}");
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyVoltageSourceCurrentLimit)
            {
                var command =
                    Invariant($"{InstrumentName}.{nameof(Ki6487Driver.ComplianceLimit)} = {Settings.VoltageSourceCurrentLimit}");
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyDisableOnCompliance)
            {
                var command =
                    $"{InstrumentName}.{nameof(Ki6487Driver.DisableOnCompliance)} = {Settings.DisableOnCompliance}";
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyInterlockEnabled)
            {
                var command = $"{InstrumentName}.{nameof(Ki6487Driver.InterlockEnabled)} = {Settings.InterlockEnabled.ToVb()}";
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyMedianFilterEnabled)
            {
                var command = $"{InstrumentName}.{nameof (Ki6487Driver.MedianFilterEnabled)} = {Settings.MedianFilterEnabled.ToVb()}";
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyMedianFilterRank)
            {
                var command =
                    $"{InstrumentName}.{nameof (Ki6487Driver.MedianFilterRank)} = {Settings.MedianFilterRank}";
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyDigitalFilterEnabled)
            {
                var command = $"{InstrumentName}.{nameof (Ki6487Driver.DigitalFilterEnabled)} = {Settings.DigitalFilterEnabled.ToVb()}";
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyDigitalFilterType)
            {
                // Produces, for example, KI6487.DigitalFilterType = DigitalFilterType.Moving,
                // using the enum's member name.
                var command = $"{InstrumentName}.{nameof(Ki6487Driver.DigitalFilterType)} = {nameof(DigitalFilterType)}.{Settings.DigitalFilterType}";
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyDigitalFilterCount)
            {
                var command = $"{InstrumentName}.{nameof(Ki6487Driver.DigitalFilterCount)} = {Settings.DigitalFilterCount}";
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyEnableAnalogFilterDamping)
            {
                var command =
                    $"{InstrumentName}.{nameof (Ki6487Driver.EnableAnalogFilterDamping)} = {Settings.EnableAnalogFilterDamping.ToVb()}";
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyVoltageAmplitude)
            {
                var command =
                    Invariant($"{InstrumentName}.{nameof(Ki6487Driver.VoltageAmplitude)} = {Settings.VoltageAmplitude}");
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (Settings.ApplyOutputEnabled)
            {
                var command = $"{InstrumentName}.{nameof(Ki6487Driver.OutputEnabled)} = {Settings.OutputEnabled.ToVb()}";
                subRoutines.Append(ScriptHelpers.Indent(command, currentIndent));
            }
        }

        /// <summary>
        /// The validator is assigned only in the constructor. If an instance is created without
        /// running it, as data-contract deserialization does, the null check returns an empty
        /// result with no errors.
        /// </summary>
        protected override ValidationResult Validate()
        {
            return validator?.Validate(this) ?? new ValidationResult();
        }
    }
}
