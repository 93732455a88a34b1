/*
 * Configures a Keithley 6220 DC current source as a sequence step. The node holds one
 * Ke6220Settings object, copies and compares it, validates itself, and emits script lines that set
 * the instrument. The base class writes the Sub wrapper and the shared settings lines, and this
 * class then appends current amplitude and output enable after them. The settings object is kept
 * as the node's only child model.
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
    public class Ke6220ConfigurationNode : Ke622XConfigurationNodeBase
    {
        public const string TitleText = "Keithley 6220 DC Current Source Configuration";

        private readonly Ke6220ConfigurationNodeValidator validator;

        /// <summary>
        /// Backing field for Settings; assign it through the property so that ChildModels stays in
        /// step with it.
        /// </summary>
        private Ke6220Settings settings;

        public Ke6220ConfigurationNode()
        {
            // This goes through the setter, so ChildModels already holds this settings object
            // before the validator is created.
            Settings = new Ke6220Settings();
            this.validator = new Ke6220ConfigurationNodeValidator();

            this.Name = TitleText;
        }

        [DataMember]
        public Ke6220Settings Settings
        {
            get
            {
                return this.settings;
            }

            set
            {
                this.settings = value;
                // Clearing before adding keeps the current settings as the only child, however
                // often Settings is replaced.
                this.ChildModels.Clear();
                this.ChildModels.Add(value);
                this.RaisePropertyChanged(nameof(this.Settings));
            }
        }

        /// <summary>
        /// Compares against a freshly constructed Ke6220Settings, so any change from the
        /// constructor defaults makes this false.
        /// </summary>
        public bool IsDefault => this.Settings.Equals(new Ke6220Settings());

        public override Ke622XSettingsBase SettingsBase => this.settings;

        protected override string DefaultInstrumentName => "KI6220";

        public Ke6220ConfigurationNode Copy()
        {
            // Id is copied, so the copy keeps the original's identity; Settings is replaced by the
            // result of Settings.Copy rather than shared.
            var copy = new Ke6220ConfigurationNode
            {
                Id = this.Id,
                Name = this.Name,
                Settings = (Ke6220Settings)this.Settings.Copy()
            };

            copy.DeviceMetadata.AddRange(this.DeviceMetadata.Copy());
            // Runs after DeviceMetadata is filled, so validation sees the copied instrument
            // entries.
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

            // Reached only after base.Equals has accepted model; from here, the node's settings
            // decide equality.
            var other = (Ke6220ConfigurationNode)model;
            return this.Settings.Equals(other.Settings);
        }

        public bool Equals(Ke6220ConfigurationNode other)
        {
            return this.Equals((Node)other);
        }

        protected override void BuildScriptApplySettings(StringBuilder subRoutines, ushort currentIndent)
        {
            var sb = subRoutines;
            base.BuildScriptApplySettings(subRoutines, currentIndent);

            string command;

            if (this.Settings.ApplyCurrentAmplitude)
            {
                // Invariant formatting writes the number with a '.' decimal point whatever the
                // current culture, e.g. 0.001 rather than 0,001.
                command = FormattableString.Invariant($"{this.InstrumentName}.{nameof(Ke6220Driver.CurrentAmplitude)} = {this.Settings.CurrentAmplitude}");
                sb.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            // Output enable is emitted last, after the base settings and the amplitude line.
            if (this.Settings.ApplyOutputEnabled)
            {
                command = $"{this.InstrumentName}.{nameof(Ke622XDriverBase.OutputEnabled)} = {this.Settings.OutputEnabled.ToVb()}";
                sb.Append(ScriptHelpers.Indent(command, currentIndent));
            }
        }

        protected override ValidationResult Validate()
        {
            // If this is called before the constructor has assigned validator, it returns an empty
            // ValidationResult, which counts as valid.
            return this.validator?.Validate(this) ?? new ValidationResult();
        }
    }
}
