/*
 * Checks a Ke2400Settings object with FluentValidation rules that the constructor registers once
 * per validator instance. Most rules fire only when the matching Apply flag is set, so a field
 * that is not being applied is not checked. Besides plain enum and range checks, cross-field rules
 * tie a measure range to the compliance value or to the top source range. Limits come from static
 * members of Ke2400Settings, and the messages take those values when the rules are built.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using System.Linq;

namespace PrisaDex.Models
{
    public class Ke2400SettingsValidator : FluentValidator<Ke2400Settings>
    {
        /// <summary>
        /// FluentValidation runs rules in the order they were registered, so failures are reported
        /// in the order of these calls, with source ranges before measure ranges.
        /// </summary>
        public Ke2400SettingsValidator()
        {
            BuildGeneralRules();
            BuildSourceRules();
            BuildMeasureRules();
            BuildSourceRangeRules();
            BuildMeasureRangeRules();
            BuildLimitRules();
        }

        private void BuildGeneralRules()
        {
            // Merges the shared device rules into this validator, and they run on every validation
            // with no Apply-flag guard.
            Include(new DeviceSettingsValidator());

            // IsInEnum rejects any integer cast to the enum that is not a defined member.
            RuleFor(s => s.Terminals)
                .IsInEnum().When(s => s.ApplyTerminals)
                .WithMessage("Terminals must be Front or Rear");
        }

        private void BuildSourceRules()
        {
            RuleFor(s => s.SourceMode)
                .IsInEnum().When(s => s.ApplySourceMode)
                .WithMessage("Source mode must be Voltage or Current");

            // The bound is symmetric around zero, so a negative amplitude is allowed up to the
            // same magnitude. The check runs only when sourcing current, so a voltage-mode
            // settings object may carry any current amplitude.
            RuleFor(s => s.CurrentAmplitude)
                .InclusiveBetween(-Ke2400Settings.MaxCurrentAmplitudeMagnitude, Ke2400Settings.MaxCurrentAmplitudeMagnitude)
                    .When(s => s.SourceMode == SourceMode.Current && s.ApplyCurrentAmplitude)
                .WithMessage($"Source current must be between {-Ke2400Settings.MaxCurrentAmplitudeMagnitude} A and {Ke2400Settings.MaxCurrentAmplitudeMagnitude} A.");

            RuleFor(s => s.VoltageAmplitude)
                .InclusiveBetween(-Ke2400Settings.MaxVoltageAmplitudeMagnitude, Ke2400Settings.MaxVoltageAmplitudeMagnitude)
                    .When(s => s.SourceMode == SourceMode.Voltage && s.ApplyVoltageAmplitude)
                .WithMessage($"Source voltage must be between {-Ke2400Settings.MaxVoltageAmplitudeMagnitude} V and {Ke2400Settings.MaxVoltageAmplitudeMagnitude} V.");
        }

        private void BuildMeasureRules()
        {
            RuleFor(s => s.MeasureFunction)
                .IsInEnum().When(s => s.ApplyMeasureFunction)
                .WithMessage("Measure function must be Voltage or Current");
        }

        private void BuildMeasureRangeRules()
        {
            //-------- measure current range
            RuleFor(s => s.MeasureCurrentRange)
                .InclusiveBetween(-Ke2400Settings.MeasureCurrentRanges.Max(), Ke2400Settings.MeasureCurrentRanges.Max())
                    .When(s => !s.MeasureCurrentAutoRangeEnabled && s.MeasureFunction == MeasureFunction.Current)
                    .When(s => s.ApplyMeasureCurrentRange)
                .WithMessage($"Measure current range must be between {-Ke2400Settings.MeasureCurrentRanges.Max()} A and {Ke2400Settings.MeasureCurrentRanges.Max()} A.");

            // The rule is on the Apply flag itself: with source mode applied as Current, asking to
            // apply a measure current range fails. If the source mode is not applied, the pair is
            // not checked.
            RuleFor(s => s.ApplyMeasureCurrentRange)
                .NotEqual(true)
                    .When(s => s.ApplySourceMode)
                    .When(s => s.SourceMode == SourceMode.Current)
                .WithMessage("Current measurement range cannot be set if sourcing current.  Also, auto-range cannot be enabled in this configuration.");

            // The anonymous object lets one predicate see both values. The sign of the range is
            // dropped with Abs before it is compared against the range value that
            // GetMeasureCurrentRangeValue derives from the compliance current. All five conditions
            // must hold, including both Apply flags, or the pair is not compared.
            RuleFor(s => new { s.MeasureCurrentRange, s.ComplianceCurrent })
                .Must(s => System.Math.Abs(s.MeasureCurrentRange) <= Ke2400Settings.GetMeasureCurrentRangeValue(s.ComplianceCurrent))
                    .When(s => s.ApplyMeasureCurrentRange)
                    .When(s => !s.MeasureCurrentAutoRangeEnabled)
                    .When(s => s.ApplyComplianceCurrent)
                    .When(s => s.ApplyMeasureFunction)
                    .When(s => s.MeasureFunction == MeasureFunction.Current)
                .WithMessage("Measure current range must be less than or equal to the compliance current range.");

            // The source range is compared through MathHelper.AreEqual rather than ==. Unlike the
            // rule above, this cap ignores auto-range and the measure function. It uses the entry
            // at index 5 of the measure table.
            RuleFor(s => s.MeasureCurrentRange)
                .LessThanOrEqualTo(Ke2400Settings.MeasureCurrentRanges[5])
                    .When(s => MathHelper.AreEqual(s.SourceVoltageRange, Ke2400Settings.SourceVoltageRanges.Max()))
                    .When(s => s.ApplyMeasureCurrentRange)
                    .When(s => s.ApplySourceVoltageRange)
                .WithMessage("With the 200V source range selected, the highest allowable current measurement range is 100mA.");

            //-------- measure voltage range
            RuleFor(s => s.MeasureVoltageRange)
                .InclusiveBetween(-Ke2400Settings.MeasureVoltageRanges.Max(), Ke2400Settings.MeasureVoltageRanges.Max())
                    .When(s => !s.MeasureVoltageAutoRangeEnabled && s.MeasureFunction == MeasureFunction.Voltage)
                    .When(s => s.ApplyMeasureVoltageRange)
                .WithMessage($"Measure voltage range must be between {-Ke2400Settings.MeasureVoltageRanges.Max()} V and {Ke2400Settings.MeasureVoltageRanges.Max()} V.");

            // Mirrors the current rule: applying a measure voltage range while source mode is
            // applied as Voltage fails.
            RuleFor(s => s.ApplyMeasureVoltageRange)
                .NotEqual(true)
                    .When(s => s.ApplySourceMode)
                    .When(s => s.SourceMode == SourceMode.Voltage)
                .WithMessage("Voltage measurement range cannot be set if sourcing voltage.  Also, auto-range cannot be enabled in this configuration.");

            // As with current, the magnitude of the range is compared against the value derived
            // from the compliance voltage, and only when measuring voltage with auto-range off.
            RuleFor(s => new { s.MeasureVoltageRange, s.ComplianceVoltage })
                .Must(s => System.Math.Abs(s.MeasureVoltageRange) <= Ke2400Settings.GetMeasureVoltageRangeValue(s.ComplianceVoltage))
                    .When(s => s.ApplyMeasureVoltageRange)
                    .When(s => !s.MeasureVoltageAutoRangeEnabled)
                    .When(s => s.ApplyComplianceVoltage)
                    .When(s => s.ApplyMeasureFunction)
                    .When(s => s.MeasureFunction == MeasureFunction.Voltage)
                .WithMessage("Measure voltage range must be less than or equal to the compliance voltage range.");

            // Caps the measure voltage range at index 2 of its table when the source current range
            // equals the largest source current range.
            RuleFor(s => s.MeasureVoltageRange)
                .LessThanOrEqualTo(Ke2400Settings.MeasureVoltageRanges[2])
                    .When(s => MathHelper.AreEqual(s.SourceCurrentRange, Ke2400Settings.SourceCurrentRanges.Max()))
                    .When(s => s.ApplyMeasureVoltageRange)
                    .When(s => s.ApplySourceCurrentRange)
                .WithMessage("With the 1A source range selected, the highest allowable voltage measurement range is 20V.");
        }

        private void BuildSourceRangeRules()
        {
            //-------- source current range
            RuleFor(s => s.SourceCurrentRange)
                .InclusiveBetween(-Ke2400Settings.SourceCurrentRanges.Max(), Ke2400Settings.SourceCurrentRanges.Max())
                    .When(s => !s.SourceCurrentAutoRangeEnabled && s.SourceMode == SourceMode.Current)
                    .When(s => s.ApplySourceCurrentRange)
                .WithMessage($"Source current range must be between {-Ke2400Settings.SourceCurrentRanges.Max()} A and {Ke2400Settings.SourceCurrentRanges.Max()} A.");

            //-------- source voltage range
            RuleFor(s => s.SourceVoltageRange)
                .InclusiveBetween(-Ke2400Settings.SourceVoltageRanges.Max(), Ke2400Settings.SourceVoltageRanges.Max())
                    .When(s => !s.SourceVoltageAutoRangeEnabled && s.SourceMode == SourceMode.Voltage)
                    .When(s => s.ApplySourceVoltageRange)
                .WithMessage($"Source voltage range must be between {-Ke2400Settings.SourceVoltageRanges.Max()} V and {Ke2400Settings.SourceVoltageRanges.Max()} V.");
        }

        private void BuildLimitRules()
        {
            // Compliance current matters only when sourcing voltage. The test is on the magnitude,
            // so a value of -x passes or fails exactly as x does, within both the minimum and
            // maximum.
            RuleFor(s => s.ComplianceCurrent)
                .Must(s => System.Math.Abs(s) >= Ke2400Settings.MinCurrentComplianceMagnitude && System.Math.Abs(s) <= Ke2400Settings.MaxCurrentComplianceMagnitude)
                    .When(s => s.SourceMode == SourceMode.Voltage)
                    .When(s => s.ApplyComplianceCurrent)
                .WithMessage($"Current compliance magnitude must be between {Ke2400Settings.MinCurrentComplianceMagnitude} A and {Ke2400Settings.MaxCurrentComplianceMagnitude} A.");

            // Compliance voltage is checked only when sourcing current, with the same magnitude
            // test as compliance current.
            RuleFor(s => s.ComplianceVoltage)
                .Must(s => System.Math.Abs(s) >= Ke2400Settings.MinVoltageComplianceMagnitude && System.Math.Abs(s) <= Ke2400Settings.MaxVoltageComplianceMagnitude)
                    .When(s => s.SourceMode == SourceMode.Current)
                    .When(s => s.ApplyComplianceVoltage)
                .WithMessage($"Voltage compliance magnitude must be between {Ke2400Settings.MinVoltageComplianceMagnitude} V and {Ke2400Settings.MaxVoltageComplianceMagnitude} V.");

            // The protection limit is checked whatever the source mode, whenever it is applied. It
            // also compares the magnitude, so a negative limit is judged by its absolute value.
            RuleFor(s => s.VoltageProtectionLimit)
                .Must(s => System.Math.Abs(s) >= 0d && System.Math.Abs(s) <= Ke2400Settings.MaxVoltageProtectionLimitMagnitude)
                    .When(s => s.ApplyVoltageProtectionLimit)
                .WithMessage($"Voltage protection limit magnitude must be between 0.0 V and {Ke2400Settings.MaxVoltageProtectionLimitMagnitude} V.");
        }
    }
}
