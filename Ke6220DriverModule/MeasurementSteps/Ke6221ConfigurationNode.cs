/*
 * Configures a Keithley 6221 AC/DC current source as a sequence step, in the same way as the 6220
 * node but with extra waveform settings. Its script first disarms wave mode if the instrument is
 * armed. It then lets the base class emit the range, ground, shield and compliance lines. After
 * that it adds frequency, DC offset, phase, shape, AC value mode, amplitude and output enable,
 * each only when its Apply flag is set. The node's single child model is its Ke6221Settings
 * object, and copies, comparisons and validation all go through it.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.Models;
using PrisaDex.MeasurementSteps.Validators;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.MeasurementSteps
{
    [DataContract(Namespace = "")]
    public class Ke6221ConfigurationNode : Ke622XConfigurationNodeBase
    {
        public const string TitleText = "Keithley 6221 AC and DC Current Source Configuration";

        private readonly Ke6221ConfigurationNodeValidator validator;

        private Ke6221Settings settings;

        public Ke6221ConfigurationNode()
        {
            // Set through the property before the validator exists; the setter makes the settings
            // the node's only child and raises the change notification.
            Settings = new Ke6221Settings();
            this.validator = new Ke6221ConfigurationNodeValidator();

            this.Name = TitleText;
        }

        [DataMember]
        public Ke6221Settings Settings
        {
            get
            {
                return this.settings;
            }

            set
            {
                this.settings = value;
                this.ChildModels.Clear();
                this.ChildModels.Add(value);
                this.RaisePropertyChanged(nameof(this.Settings));
            }
        }

        public bool IsDefault => this.Settings.Equals(new Ke6221Settings());

        public override Ke622XSettingsBase SettingsBase => this.settings;

        /// <summary>
        /// Used as the script variable name when no instrument is selected, and always used in the
        /// generated Sub name.
        /// </summary>
        protected override string DefaultInstrumentName => "KI6221";

        public Ke6221ConfigurationNode Copy()
        {
            // Copies Id and Name and gives the copy its own Settings object from Settings.Copy, so
            // later edits to one node's settings don't show in the other.
            var copy = new Ke6221ConfigurationNode
            {
                Id = this.Id,
                Name = this.Name,
                Settings = (Ke6221Settings)this.Settings.Copy()
            };

            copy.DeviceMetadata.AddRange(this.DeviceMetadata.Copy());
            // Validation runs only after DeviceMetadata has been copied, so it sees the copied
            // instrument entries.
            copy.Validate();
            return copy;
        }

        public override Node CopyNode()
        {
            return this.Copy();
        }

        public override bool Equals(Node model)
        {
            if (!base.Equals(model))
            {
                return false;
            }

            // Reached only after base.Equals has accepted model; from here, equality depends on
            // the Ke6221Settings comparison.
            var other = (Ke6221ConfigurationNode)model;
            return this.Settings.Equals(other.Settings);
        }

        public bool Equals(Ke6221ConfigurationNode other)
        {
            return this.Equals((Node)other);
        }

        protected override void BuildScriptApplySettings(StringBuilder subRoutines, ushort currentIndent)
        {
            var sb = subRoutines;
            // Emits a guarded disarm before any setting: If <name>.IsArmed() Then, then
            // <name>.DisarmWaveMode(), then End If. The call is indented four columns deeper than
            // the If.
            var command = $"If {this.InstrumentName}.IsArmed() Then";
            sb.Append(ScriptHelpers.Indent(command, currentIndent));
            command = $"{this.InstrumentName}.DisarmWaveMode()";
            sb.Append(ScriptHelpers.Indent(command, currentIndent + 4));
            command = "End If";
            sb.Append(ScriptHelpers.Indent(command, currentIndent));

            // The common settings come after the disarm block, so when the script runs they are
            // written to an instrument that is no longer armed.
            base.BuildScriptApplySettings(subRoutines, currentIndent);
            if (this.Settings.ApplyFrequency)
            {
                // Example: with no selected instrument, ApplyFrequency set and the default
                // frequency of 1000, this writes KI6221.Frequency = 1000. Invariant formatting
                // keeps '.' as the decimal point in any culture.
                command = FormattableString.Invariant($"{this.InstrumentName}.{nameof(Ke6221Driver.Frequency)} = {this.Settings.Frequency}");
                sb.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (this.Settings.ApplyCurrentDcOffset)
            {
                command = FormattableString.Invariant($"{this.InstrumentName}.{nameof(Ke6221Driver.CurrentDcOffset)} = {this.Settings.CurrentDcOffset}");
                sb.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (this.Settings.ApplyPhase)
            {
                command = FormattableString.Invariant($"{this.InstrumentName}.{nameof(Ke6221Driver.Phase)} = {this.Settings.Phase}");
                sb.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (this.Settings.ApplyShape)
            {
                // Enum values are written qualified by their type name, e.g. SourceShape.<member>,
                // so the script refers to the driver enum member by name.
                command = $"{this.InstrumentName}.{nameof(Ke6221Driver.Shape)} = {nameof(SourceShape)}.{this.Settings.Shape}";
                sb.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (this.Settings.ApplyAcValueMode)
            {
                command = $"{this.InstrumentName}.{nameof(Ke6221Driver.AcValueMode)} = {nameof(AcValueMode)}.{this.Settings.AcValueMode}";
                sb.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            // Amplitude is written after shape and AC value mode, and output enable comes last of
            // all.
            if (this.Settings.ApplyCurrentAmplitude)
            {
                command = FormattableString.Invariant($"{this.InstrumentName}.{nameof(Ke6221Driver.CurrentAmplitude)} = {this.Settings.CurrentAmplitude}");
                sb.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (this.Settings.ApplyOutputEnabled)
            {
                command = $"{this.InstrumentName}.{nameof(Ke622XDriverBase.OutputEnabled)} = {this.Settings.OutputEnabled.ToVb()}";
                sb.Append(ScriptHelpers.Indent(command, currentIndent));
            }
        }

        protected override ValidationResult Validate()
        {
            // Falls back to an empty, valid ValidationResult if this runs before the constructor
            // has assigned validator.
            return this.validator?.Validate(this) ?? new ValidationResult();
        }
    }
}
