/*
 * Validates Ke622X settings using FluentValidation. The constructor registers output rules, then
 * range rules, then compliance rules, and FluentValidation runs them in that order. Output rules
 * pull in the general device-settings rules. They also limit current to ±0.105 A, with one bound
 * for DC and another for AC. For sine waves given in RMS, the amplitude is converted first, and AC
 * amplitude plus DC offset must stay within 0.105 A.
 */
using System;
using FluentValidation;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;

namespace PrisaDex.Models
{
    public class Ke622XSettingsValidator : FluentValidator<Ke622XSettingsBase>
    {
        public Ke622XSettingsValidator()
        {
            BuildOutputRules();
            BuildRangeRules();
            BuildLimitsRules();
        }

        private void BuildLimitsRules()
        {
            // Only checked when voltage compliance is applied. Otherwise any stored value passes.
            RuleFor(s => s.VoltageCompliance)
                .InclusiveBetween(Ke622XSettingsBase.MinVoltageLimit, Ke622XSettingsBase.MaxVoltageLimit)
                .When(s => s.ApplyVoltageCompliance)
                .WithMessage(@"Voltage compliance (peak) must be between {0} V and {1} V".FormatWith(Ke622XSettingsBase.MinVoltageLimit, Ke622XSettingsBase.MaxVoltageLimit));
        }

        private void BuildOutputRules()
        {
            // Adds the common DeviceSettingsValidator rules to this validator, so one validation
            // run covers both sets.
            Include(new DeviceSettingsValidator());

            RuleFor(s => s.Shape)
                .IsInEnum()
                .When(s => s.ApplyShape)
                .WithMessage("Output Shape must be AC or DC");

            // Frequency and phase have no When condition. They are validated even for DC output or
            // when the value is not being applied.
            RuleFor(s => s.Frequency)
                .InclusiveBetween(Ke622XSettingsBase.MinFrequencyLimit, Ke622XSettingsBase.MaxFrequencyLimit)
                .WithMessage(@"Frequency must be between {0} Hz and {1} Hz".FormatWith(Ke622XSettingsBase.MinFrequencyLimit, Ke622XSettingsBase.MaxFrequencyLimit));

            RuleFor(s => s.Phase)
                .InclusiveBetween(Ke622XSettingsBase.MinPhase, Ke622XSettingsBase.MaxPhase)
                .WithMessage(@"Phase must be between {0} degrees and {1} degrees".FormatWith(Ke622XSettingsBase.MinPhase, Ke622XSettingsBase.MaxPhase));


            // Both When conditions must hold, so this DC bound is skipped for AC shapes. The AC
            // rules below cover those shapes instead.
            RuleFor(s => s.CurrentAmplitude)
                .InclusiveBetween(-0.105, 0.105)
                .When(s => s.ApplyCurrentAmplitude)
                .When(s => s.Shape.Equals(SourceShape.Dc))
                .WithMessage(@"Current must be between {0} A and {1} A when the output shape is set to DC".FormatWith(-0.105, 0.105));

            // An anonymous object is projected so the Must check can read shape, value mode and
            // amplitude together. The failure is reported against that combined value rather than
            // a single property.
            RuleFor(c => new
            {
                Shape = c.Shape,
                AcValueMode = c.AcValueMode,
                CurrentAmplitude = c.CurrentAmplitude
            })
                .Must(s =>
                {
                    // Only a sine in RMS mode is passed through MathHelper.FromRms. Every other AC
                    // shape or mode is compared exactly as entered.
                    var currentAmplitude = s.Shape == SourceShape.Sine && s.AcValueMode == AcValueMode.Rms
                        ? MathHelper.FromRms(s.CurrentAmplitude)
                        : s.CurrentAmplitude;

                    // The AC lower bound is AcCurrentFloor, not -0.105, so negative or tiny AC
                    // amplitudes are rejected.
                    return currentAmplitude >= Ke622XSettingsBase.AcCurrentFloor && currentAmplitude <= 0.105;
                })
                .When(s => s.ApplyCurrentAmplitude)
                .When(s => !s.Shape.Equals(SourceShape.Dc))
                .WithMessage(@"Peak Current must be between {0} A and {1} A when the output shape is set to AC".FormatWith(Ke622XSettingsBase.AcCurrentFloor, 0.105));

            // This rule does not depend on ApplyCurrentAmplitude. It runs for every non-DC shape.
            RuleFor(c => new
            {
                CurrentAmplitude = c.CurrentAmplitude,
                CurrentDcOffset = c.CurrentDcOffset,
                Shape = c.Shape,
                AcValueMode = c.AcValueMode,
            })
                .Must(s =>
                {
                    var currentAmplitude = s.Shape == SourceShape.Sine && s.AcValueMode == AcValueMode.Rms
                        ? MathHelper.FromRms(s.CurrentAmplitude)
                        : s.CurrentAmplitude;

                    // Absolute values are summed, so the sign of the offset does not matter. For
                    // example, amplitude 0.1 with offset 0.01 gives 0.11 and fails. With offset
                    // -0.005 the sum is exactly 0.105, which passes.
                    return Math.Abs(currentAmplitude) + Math.Abs(s.CurrentDcOffset) <= 0.105;
                })
                .When(s => !s.Shape.Equals(SourceShape.Dc))
                .WithMessage(@"Combined Peak Current and Current DC Offset cannot exceed Current limit");

            RuleFor(s => s.TriaxInnerShield)
                .IsInEnum()
                .When(s => s.ApplyTriaxInnerShield)
                .WithMessage("Inner shield must be set to 'Output Low' or 'Guard'");
        }

        private void BuildRangeRules()
        {
            // Range uses the same ±0.105 A limit as DC current. It is checked only when ApplyRange
            // is set.
            RuleFor(s => s.Range)
                .InclusiveBetween(-0.105, 0.105)
                .When(s => s.ApplyRange)
                .WithMessage(@"Range must be between {0} A and {1} A".FormatWith(-0.105, 0.105));
        }
    }
}
