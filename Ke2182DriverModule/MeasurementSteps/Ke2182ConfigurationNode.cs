/*
 * Represents a sequence step that stores nanovoltmeter settings and the one chosen device,
 * validates that choice, and turns the settings into script text. Settings are placed in
 * ChildModels whenever they are assigned, and choosing an instrument rewrites DeviceMetadata and
 * revalidates the node. BuildScript writes a call into the node code, then writes a matching
 * subroutine whose body comes from BuildScriptApplySettings. Copy and Equals let the platform
 * duplicate and compare steps by their settings.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementSteps.Validators;
using PrisaDex.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Exceptions;
using MCSPlatformCommon.Models;
using Node = PrisaDex.MCSPlatform.Models.Node;

namespace PrisaDex.MeasurementSteps
{
    [DataContract]
    public class Ke2182ConfigurationNode : Node
    {
        public const string TitleText = "Keithley 2182 Nanovoltmeter Configuration";
        private readonly Ke2182ConfigurationNodeValidator validator;
        /// <summary>
        /// Backing field for Settings, which is always assigned through the property so that
        /// ChildModels stays in step with it.
        /// </summary>
        private Ke2182Settings settings;


        public Ke2182ConfigurationNode()
        {
            IsBranchNode = false;
            Icon =
                ImageResourceLoader.LoadBitmapFromAssembly("MCSPlatform.Sequence",
                    "ConfigurationNode.png");
            // Assigned through the property rather than the field, so the new settings object also
            // becomes the node's only child model.
            Settings = new Ke2182Settings();
            validator = new Ke2182ConfigurationNodeValidator();
            Name = TitleText;
        }

        public override string Title
        {
            get
            {
                // With a device named "Dmm1" the title is "'Dmm1' Configuration". With no device,
                // it falls back to Name.
                return DeviceMetadata.Count > 0 ? $"'{DeviceMetadata.First().Name}' Configuration" : Name;
            }
        }

        public DeviceInfo SelectedInstrument
        {
            get { return DeviceMetadata.FirstOrDefault(); }
            // Keeps at most one device. A null value leaves DeviceMetadata empty, which the
            // validator reports. Title is raised too because it is built from DeviceMetadata.
            set
            {
                DeviceMetadata.Clear();
                if (value != null)
                {
                    DeviceMetadata.Add(value);
                }
                ValidateModel();
                RaisePropertyChanged("SelectedInstrument");
                RaisePropertyChanged("Title");
            }
        }

        [DataMember]
        public Ke2182Settings Settings
        {
            get { return settings; }
            // ChildModels is cleared first, so swapping the settings never leaves the old object
            // behind as a second child.
            set
            {
                settings = value;
                ChildModels.Clear();
                ChildModels.Add(settings);
                RaisePropertyChanged("Settings");
            }
        }

        public bool IsDefault
        {
            // A node counts as default when its settings equal a newly built Ke2182Settings,
            // according to that type's Equals.
            get { return Settings.Equals(new Ke2182Settings()); }
        }

        public string DefaultInstrumentName => "KI2182";

        /// <summary>
        /// The object name used in generated script lines; it falls back to "KI2182" when no device
        /// is chosen.
        /// </summary>
        protected string InstrumentName => SelectedInstrument?.Name ?? DefaultInstrumentName;

        public Ke2182ConfigurationNode Copy()
        {
            // Settings go through their own Copy. DeviceMetadata can only be filled after
            // construction, and the copy is validated once it holds its device.
            var copy = new Ke2182ConfigurationNode
            {
                Id = Id,
                Name = Name,
                Settings = (Ke2182Settings)Settings.Copy()
            };
            copy.DeviceMetadata.AddRange(DeviceMetadata.Copy());
            copy.Validate();
            return copy;
        }

        public override Node CopyNode()
        {
            return Copy();
        }

        public override bool Equals(Node model)
        {
            if (!base.Equals(model))
            {
                return false;
            }
            // Reached only after base.Equals accepts the model; the nodes are then equal only if
            // their settings are also equal.
            var other = (Ke2182ConfigurationNode)model;
            return Settings.Equals(other.Settings);
        }

        public bool Equals(Ke2182ConfigurationNode other)
        {
            return Equals((Node)other);
        }

        public override void BuildScript(MCSPlatform.Sequence.Interfaces.IScriptBuilder scriptBuilder)
        {
            // The name always uses the fixed default prefix, not the chosen device; an address of
            // "1_2" gives "ConfigureKI2182_1_2()".
            var subName = $"Configure{DefaultInstrumentName}_" + ScriptFriendlyAddress + "()";
            scriptBuilder.NodeCode.AppendLine($"Call {subName}");

            var subRoutines = scriptBuilder.Subroutines;
            subRoutines.AppendLine();
            subRoutines.AppendLine($"Sub {subName}");
            // Indenting before the body and unindenting after it makes the setting lines sit one
            // level deeper than "Sub" and "End Sub".
            scriptBuilder.Indent();
            BuildScriptApplySettings(subRoutines, scriptBuilder.CurrentIndent);
            scriptBuilder.UnIndent();
            subRoutines.AppendLine("End Sub");
        }

        public void BuildScriptApplySettings(StringBuilder subRoutines, ushort currentIndent)
        {
            // Writes straight into the caller's builder, so lines follow whatever text it already
            // holds.
            StringBuilder code = subRoutines;
            string text;
            if (Settings.ApplyNplCycles)
            {
                // Invariant formatting keeps a decimal such as 1.5 written as "1.5" whatever the
                // machine's culture.
                text = FormattableString.Invariant(
              $"{InstrumentName}.{nameof(Ke2182Driver.IntegrationNplc)} = {Settings.NplCycles}");
                code.Append(ScriptHelpers.Indent(text, currentIndent));
            }
            if (Settings.ApplyDisplayDigits)
            {
                text =
              $"{InstrumentName}.{nameof(Ke2182Driver.DisplayDigits)} = {Settings.DisplayDigits}";
                code.Append(ScriptHelpers.Indent(text, currentIndent));
            }
            if (Settings.ApplyMeasureVoltageRange)
            {
                // Auto range wins: when it is enabled, only the auto-range line is written and
                // MeasureVoltageRange is ignored.
                text = Settings.MeasureVoltageAutoRangeEnabled ?
                    $"{InstrumentName}.MeasureAutoRangeEnabled = True" :
                    FormattableString.Invariant($"{InstrumentName}.{nameof(Ke2182Driver.Range)} = {Settings.MeasureVoltageRange}");
                code.Append(ScriptHelpers.Indent(text, currentIndent));
            }
        }

        protected override FluentValidation.Results.ValidationResult Validate()
        {
            // If validator is still null, an empty result with no errors is returned.
            return validator?.Validate(this) ?? new FluentValidation.Results.ValidationResult();
        }
    }
}
