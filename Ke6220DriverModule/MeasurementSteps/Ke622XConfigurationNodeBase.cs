/*
 * Shared base for the Keithley 622X configuration nodes. It ties the node to a selected
 * instrument, held as the first DeviceMetadata entry, and derives the title and the script
 * variable name from it. BuildScript writes a Call line into the node code and a Sub ... End Sub
 * block into the subroutines. It fills the block's body through the virtual
 * BuildScriptApplySettings, which derived nodes override and extend by calling base. Each derived
 * node supplies SettingsBase and DefaultInstrumentName.
 */
using System;
using System.Linq;
using System.Text;
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.Models;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;

namespace PrisaDex.MeasurementSteps
{
    public abstract class Ke622XConfigurationNodeBase : Node
    {
        protected Ke622XConfigurationNodeBase()
        {
            // Marks this as a leaf node in the sequence tree; the icon is loaded by name from the
            // MCSPlatform.Sequence assembly.
            this.IsBranchNode = false;
            this.Icon = ImageResourceLoader.LoadBitmapFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");
        }

        /// <summary>
        /// Gets settings
        /// </summary>
        public abstract Ke622XSettingsBase SettingsBase { get; }

        /// <summary>
        /// Gets the default instrument name
        /// </summary>
        protected abstract string DefaultInstrumentName { get; }

        /// <summary>
        /// Gets the title
        /// </summary>
        public override string Title
        {
            get
            {
                // With a selected instrument named Src1, the title is 'Src1' Configuration (quotes
                // included); with no metadata, the node's Name is shown.
                return this.DeviceMetadata.Count > 0
                    ? $@"'{this.DeviceMetadata.First().Name}' Configuration"
                    : this.Name;
            }
        }

        /// <summary>
        /// Gets or sets current selected instrument.
        /// </summary>
        public DeviceInfo SelectedInstrument
        {
            get
            {
                return this.DeviceMetadata.FirstOrDefault();
            }

            set
            {
                // Clearing first means this setter leaves at most one entry; null leaves the list
                // empty, and InstrumentName then falls back to the default.
                this.DeviceMetadata.Clear();

                if (value != null)
                {
                    this.DeviceMetadata.Add(value);
                }

                // Revalidates because the instrument choice changed. Title is raised as well,
                // since it is derived from DeviceMetadata.
                this.ValidateModel();
                this.RaisePropertyChanged(nameof(this.SelectedInstrument));
                this.RaisePropertyChanged(nameof(this.Title));
            }
        }

        /// <summary>
        /// Gets instrument name
        /// </summary>
        protected string InstrumentName
        {
            get
            {
                // Used as the object name in every generated command line.
                return this.SelectedInstrument?.Name ?? this.DefaultInstrumentName;
            }
        }

        /// <summary>
        /// Build execution script
        /// </summary>
        /// <param name="scriptBuilder">The script Builder</param>
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // The Sub name uses DefaultInstrumentName and ScriptFriendlyAddress rather than the
            // selected instrument, e.g. ConfigureKI6220_<address>; the Call line and the Sub
            // header share this one string.
            var functionName = $"Configure{this.DefaultInstrumentName}_{this.ScriptFriendlyAddress}";
            scriptBuilder.NodeCode.AppendLine($@"Call {functionName}()");

            var sb = scriptBuilder.Subroutines;
            sb.AppendLine();
            sb.AppendLine($@"Sub {functionName}()");

            // Indent is raised before CurrentIndent is read, so the body lines sit one level
            // inside the Sub; UnIndent restores it before End Sub.
            scriptBuilder.Indent();
            this.BuildScriptApplySettings(sb, scriptBuilder.CurrentIndent);

            scriptBuilder.UnIndent();
            sb.AppendLine(@"End Sub");
        }

        /// <summary>
        /// Writes the settings shared by both models in a fixed order: range, auto range,
        /// low-to-earth ground, triax inner shield, then voltage compliance. A line is written only
        /// when its Apply flag is set; otherwise that property is left out of the script.
        /// </summary>
        protected virtual void BuildScriptApplySettings(StringBuilder subRoutines, ushort currentIndent)
        {
            var sb = subRoutines;
            string command;

            if (this.SettingsBase.ApplyRange)
            {
                command = FormattableString.Invariant($"{this.InstrumentName}.{nameof(Ke622XDriverBase.Range)} = {this.SettingsBase.Range}");
                sb.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (this.SettingsBase.ApplyAutoRangeEnabled)
            {
                // The boolean is interpolated directly, so it comes out as .NET's True or False,
                // unlike OutputEnabled in the derived nodes, which goes through ToVb.
                command = $"{this.InstrumentName}.{nameof(Ke622XDriverBase.AutoRangeEnabled)} = {this.SettingsBase.AutoRangeEnabled}";
                sb.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (this.SettingsBase.ApplyLowToEarthGround)
            {
                command = $"{this.InstrumentName}.{nameof(Ke622XDriverBase.LowToEarthGround)} = {this.SettingsBase.LowToEarthGround}";
                sb.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (this.SettingsBase.ApplyTriaxInnerShield)
            {
                // The enum value is written as TriaxInnerShield.<member>, qualified by its type
                // name.
                command = $"{this.InstrumentName}.{nameof(Ke622XDriverBase.TriaxInnerShield)} = {nameof(TriaxInnerShield)}.{this.SettingsBase.TriaxInnerShield}";
                sb.Append(ScriptHelpers.Indent(command, currentIndent));
            }

            if (this.SettingsBase.ApplyVoltageCompliance)
            {
                command = FormattableString.Invariant($"{this.InstrumentName}.{nameof(Ke622XDriverBase.VoltageCompliance)} = {this.SettingsBase.VoltageCompliance}");
                sb.Append(ScriptHelpers.Indent(command, currentIndent));
            }
        }
    }
}
