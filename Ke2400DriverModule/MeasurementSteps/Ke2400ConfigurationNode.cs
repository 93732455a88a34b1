/*
 * Represents one Keithley 2400 configuration step in a measurement sequence and turns its settings
 * into script text. The selected instrument is kept as the single entry of DeviceMetadata, and
 * that entry drives Title, validation and the device name written into generated lines.
 * BuildScript writes a Call into the node code and a matching Sub into the subroutines. The Sub's
 * body comes from BuildScriptApplySettings, which emits one assignment per enabled setting. Copy
 * duplicates both the settings and the device metadata, then revalidates the copy.
 */
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MLInfrastructure;
using PrisaDex.MeasurementSteps.Validators;
using PrisaDex.Models;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using ScriptGenerator = PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

namespace PrisaDex.MeasurementSteps
{
    [DataContract(Namespace = "")]
    public class Ke2400ConfigurationNode : Node
    {
        public const string TitleText = "Keithley 2400 SourceMeter Configuration";
        /// <summary>
        /// Assigned in the constructor after Settings. Validate tolerates a null here, which
        /// happens if an instance is created without running the constructor, as DataContract
        /// deserialization does.
        /// </summary>
        private readonly Ke2400ConfigurationNodeValidator validator;
        /// <summary>
        /// Backing field for Settings; the setter keeps it as the only entry in ChildModels.
        /// </summary>
        private Ke2400Settings settings;

        public Ke2400ConfigurationNode()
        {
            IsBranchNode = false;
            Icon = ImageResourceLoader.LoadBitmapFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");
            Settings = new Ke2400Settings();
            validator = new Ke2400ConfigurationNodeValidator();
            Name = TitleText;
        }

        public override string Title
        {
            get
            {
                // With no device chosen the title is the plain Name; otherwise it quotes the first
                // device, so a device named SMU1 gives 'SMU1' Configuration.
                if (DeviceMetadata.Count <= 0)
                {
                    return Name;
                }
                return $"'{DeviceMetadata.First().Name}' Configuration";
            }
        }

        public DeviceInfo SelectedInstrument
        {
            get { return DeviceMetadata.FirstOrDefault(); }
            set
            {
                // At most one device is kept: the list is cleared first. A null value leaves it
                // empty, which the validator then reports as no instrument selected.
                DeviceMetadata.Clear();
                if (value != null)
                {
                    DeviceMetadata.Add(value);
                }
                ValidateModel();
                RaisePropertyChanged(nameof(SelectedInstrument));
                // Title is derived from DeviceMetadata, so its change is raised here as well.
                RaisePropertyChanged(nameof(Title));
            }
        }

        [DataMember]
        public Ke2400Settings Settings {
            get { return settings; }
            set
            {
                settings = value;
                // ChildModels is reset so it holds exactly the current settings object, never one
                // left over from an earlier assignment.
                ChildModels.Clear();
                ChildModels.Add(settings);
                RaisePropertyChanged(nameof(Settings));
            }
        }

        /// <summary>
        /// True when the settings equal a freshly constructed Ke2400Settings, by whatever equality
        /// that type defines.
        /// </summary>
        public bool IsDefault => Settings.Equals(new Ke2400Settings());

        public string DefaultInstrumentName => "KI2400";

        /// <summary>
        /// Generated script lines address the selected device by name, falling back to KI2400 when
        /// none is selected.
        /// </summary>
        protected string InstrumentName => SelectedInstrument?.Name ?? DefaultInstrumentName;

        public Ke2400ConfigurationNode Copy()
        {
            // The initializer's Settings assignment runs after the constructor's. It replaces the
            // fresh default with a copy and resets ChildModels to that copy.
            var copy = new Ke2400ConfigurationNode
            {
                Id = Id,
                Name = Name,
                Settings = (Ke2400Settings)Settings.Copy()
            };

            copy.DeviceMetadata.AddRange(DeviceMetadata.Copy());
            // Validation runs only after the device metadata is copied, so the copy's result
            // reflects its instrument selection.
            copy.Validate();
            return copy;
        }

        // Required virtual implementation to copy instances of this class
        public override Node CopyNode()
        {
            return Copy();
        }

        // Required virtual implementation to check equality of instances of this class
        public override bool Equals(Node model)
        {
            // Settings are compared only once the base comparison has passed; both must match for
            // the nodes to be equal.
            if (!base.Equals(model))
            {
                return false;
            }

            var other = (Ke2400ConfigurationNode)model;
            return Settings.Equals(other.Settings);
        }

        // Required implementation to verify equality of instances of this class
        public bool Equals(Ke2400ConfigurationNode other)
        {
            return Equals((Node)other);
        }

        // Required virtual implementation to build the configuration script
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // The Sub name uses the fixed KI2400 prefix, not the selected device name, plus
            // ScriptFriendlyAddress, giving ConfigureKI2400_<address>(). The same string serves
            // for both the Call line and the Sub header.
            var methodName = "Configure" + DefaultInstrumentName + "_" + ScriptFriendlyAddress + "()";
            scriptBuilder.NodeCode.AppendLine("Call " + methodName);
            var subs = scriptBuilder.Subroutines;
            subs.AppendLine();
            subs.AppendLine("Sub " + methodName);
            // Indenting before the body is generated makes CurrentIndent the body's level.
            // UnIndent comes before End Sub so the closing line sits at the outer level.
            scriptBuilder.Indent();

            BuildScriptApplySettings(subs, scriptBuilder.CurrentIndent);

            scriptBuilder.UnIndent();
            subs.AppendLine("End Sub");
        }

        /// <summary>
        /// Appends one statement for each setting whose Apply flag is set, in a fixed order from
        /// source mode to output enable; with no flags set it appends nothing. Each line passes
        /// through ScriptHelpers.Indent at the given level and is appended to the supplied builder.
        /// </summary>
        public void BuildScriptApplySettings(StringBuilder subRoutines, ushort currentIndent)
        {
            var sb = subRoutines;
            string scriptLine;

            if (Settings.ApplySourceMode)
            {
                // Choice-type settings are written as Property = TypeName.Value, for example
                // SMU1.SourceMode = SourceMode.<value>. The names come from the driver via nameof,
                // so they follow its members.
                scriptLine = $"{InstrumentName}.{nameof(Ke2400Driver.SourceMode)} = {nameof(Ke2400Driver.SourceMode)}.{Settings.SourceMode}";
                sb.Append(ScriptGenerator.ScriptHelpers.Indent(scriptLine, currentIndent));
            }
            if (Settings.ApplyMeasureFunction)
            {
                scriptLine = $"{InstrumentName}.{nameof(Ke2400Driver.MeasureFunction)} = {nameof(Ke2400Driver.MeasureFunction)}.{Settings.MeasureFunction}";
                sb.Append(ScriptGenerator.ScriptHelpers.Indent(scriptLine, currentIndent));
            }
            if (Settings.ApplyTerminals)
            {
                scriptLine = $"{InstrumentName}.{nameof(Ke2400Driver.Terminals)} = {nameof(Ke2400Driver.Terminals)}.{Settings.Terminals}";
                sb.Append(ScriptGenerator.ScriptHelpers.Indent(scriptLine, currentIndent));
            }
            if (Settings.ApplyComplianceCurrent)
            {
                // Numeric values are formatted with the invariant culture, so 0.001 is written
                // with a dot whatever the machine's locale, for example SMU1.ComplianceCurrent =
                // 0.001.
                scriptLine = FormattableString.Invariant($"{InstrumentName}.{nameof(Ke2400Driver.ComplianceCurrent)} = {Settings.ComplianceCurrent}");
                sb.Append(ScriptGenerator.ScriptHelpers.Indent(scriptLine, currentIndent));
            }
            if (Settings.ApplyComplianceVoltage)
            {
                scriptLine = FormattableString.Invariant($"{InstrumentName}.{nameof(Ke2400Driver.ComplianceVoltage)} = {Settings.ComplianceVoltage}");
                sb.Append(ScriptGenerator.ScriptHelpers.Indent(scriptLine, currentIndent));
            }
            if (Settings.ApplyMeasureCurrentRange)
            {
                // Range settings are either-or. With auto range on, only the auto-range flag is
                // written, set to True, and the fixed range is left out; otherwise only the range
                // value is written.
                scriptLine = Settings.MeasureCurrentAutoRangeEnabled
                    ? $"{InstrumentName}.{nameof(Ke2400Driver.MeasureCurrentAutoRangeEnabled)} = True"
                    : FormattableString.Invariant($"{InstrumentName}.{nameof(Ke2400Driver.MeasureCurrentRange)} = {Settings.MeasureCurrentRange}");
                sb.Append(ScriptGenerator.ScriptHelpers.Indent(scriptLine, currentIndent));
            }
            if (Settings.ApplySourceCurrentRange)
            {
                scriptLine = Settings.SourceCurrentAutoRangeEnabled
                    ? $"{InstrumentName}.{nameof(Ke2400Driver.SourceCurrentAutoRangeEnabled)} = True"
                    : FormattableString.Invariant($"{InstrumentName}.{nameof(Ke2400Driver.SourceCurrentRange)} = {Settings.SourceCurrentRange}");
                sb.Append(ScriptGenerator.ScriptHelpers.Indent(scriptLine, currentIndent));
            }
            if (Settings.ApplyCurrentAmplitude)
            {
                scriptLine = FormattableString.Invariant($"{InstrumentName}.{nameof(Ke2400Driver.CurrentAmplitude)} = {Settings.CurrentAmplitude}");
                sb.Append(ScriptGenerator.ScriptHelpers.Indent(scriptLine, currentIndent));
            }
            if (Settings.ApplyMeasureVoltageRange)
            {
                scriptLine = Settings.MeasureVoltageAutoRangeEnabled
                    ? $"{InstrumentName}.{nameof(Ke2400Driver.MeasureVoltageAutoRangeEnabled)} = True"
                    : FormattableString.Invariant($"{InstrumentName}.{nameof(Ke2400Driver.MeasureVoltageRange)} = {Settings.MeasureVoltageRange}");
                sb.Append(ScriptGenerator.ScriptHelpers.Indent(scriptLine, currentIndent));
            }
            if (Settings.ApplySourceVoltageRange)
            {
                scriptLine = Settings.SourceVoltageAutoRangeEnabled
                    ? $"{InstrumentName}.{nameof(Ke2400Driver.SourceVoltageAutoRangeEnabled)} = True"
                    : FormattableString.Invariant($"{InstrumentName}.{nameof(Ke2400Driver.SourceVoltageRange)} = {Settings.SourceVoltageRange}");
                sb.Append(ScriptGenerator.ScriptHelpers.Indent(scriptLine, currentIndent));
            }
            if (Settings.ApplyVoltageAmplitude)
            {
                scriptLine = FormattableString.Invariant($"{InstrumentName}.{nameof(Ke2400Driver.VoltageAmplitude)} = {Settings.VoltageAmplitude}");
                sb.Append(ScriptGenerator.ScriptHelpers.Indent(scriptLine, currentIndent));
            }
            if (Settings.ApplyVoltageProtectionLimit)
            {
                scriptLine = FormattableString.Invariant($"{InstrumentName}.{nameof(Ke2400Driver.VoltageProtectionLimit)} = {Settings.VoltageProtectionLimit}");
                sb.Append(ScriptGenerator.ScriptHelpers.Indent(scriptLine, currentIndent));
            }
            if (Settings.ApplyOutputEnabled)
            {
                // The boolean is converted by ScpiUtilities.ToVb instead of being interpolated
                // directly.
                scriptLine = $"{InstrumentName}.{nameof(Ke2400Driver.OutputEnabled)} = {ScpiUtilities.ToVb(Settings.OutputEnabled)}";
                sb.Append(ScriptGenerator.ScriptHelpers.Indent(scriptLine, currentIndent));
            }
        }

        /// <summary>
        /// Falls back to an empty, error-free result when the validator has not been created.
        /// </summary>
        protected override ValidationResult Validate() => validator?.Validate(this) ?? new ValidationResult();
    }
}
