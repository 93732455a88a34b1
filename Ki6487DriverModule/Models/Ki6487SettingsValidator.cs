/*
 * Checks Ki6487Settings with FluentValidation rules: the DeviceSettingsValidator rules are
 * included, then the filter rank and count ranges, the source voltage amplitudes and the source
 * current limit. Every rule here is gated by a When clause on its matching Apply flag, so a value
 * whose flag is false is never checked. Amplitudes are held to a fixed ±505 V window or to the
 * selected source range, and the allowed current limit depends on that range.
 */
using System;
using FluentValidation;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Settings;

namespace PrisaDex.Models
{
    public class Ki6487SettingsValidator : FluentValidator<Ki6487Settings>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Ki6487SettingsValidator"/> class.
        /// </summary>
        public Ki6487SettingsValidator()
        {
            // BuildFilterRules also registers the included device rules, so those come before the
            // voltage source rules.
            BuildFilterRules();
            BuildVoltageSourceRules();
        }

        private void BuildVoltageSourceRules()
        {
            // The fixed ±505 V window applies only when no source range is applied. Once a range
            // is applied, the next rule checks the amplitude against it instead.
            RuleFor(s => s.VoltageAmplitude)
                .InclusiveBetween(-505, 505)
                    .When(s => s.ApplyVoltageAmplitude && !s.ApplyVoltageSourceRangeInVolts)
                    .WithMessage("Voltage amplitude must be between -505 V and 505 V");

            // Compares the magnitude against the range, so negative amplitudes are allowed down to
            // minus the range. Example: with a range of 50, an amplitude of -60 fails because 60 >
            // 50.
            RuleFor(s => s.VoltageAmplitude)
                .Must((model, amplitude) => Math.Abs(amplitude) <= model.VoltageSourceRangeInVolts)
                    .When(s => s.ApplyVoltageSourceRangeInVolts && s.ApplyVoltageAmplitude)
                    .WithMessage(s =>
                        $"Voltage amplitude may not exceed selected source range of -{s.VoltageSourceRangeInVolts} V " + 
                        $"to {s.VoltageSourceRangeInVolts} V");

            // Unlike VoltageAmplitude, the ±505 V check stays active when a range is applied, so
            // both this rule and the next can report.
            RuleFor(s => s.AmplitudeAtFinish)
                .InclusiveBetween(-505, 505)
                    .When(s => s.ApplyAmplitudeAtFinish)
                    .WithMessage("Voltage amplitude at finish must be between -505 V and 505 V");

            RuleFor(s => s.AmplitudeAtFinish)
                .Must((model, amplitude) => Math.Abs(amplitude) <= model.VoltageSourceRangeInVolts)
                    .When(s => s.ApplyAmplitudeAtFinish && s.ApplyVoltageSourceRangeInVolts)
                    .WithMessage(s =>
                        $"Voltage amplitude at finish may not exceed selected source range of -{s.VoltageSourceRangeInVolts} V " +
                        $"to {s.VoltageSourceRangeInVolts} V");
            
            // Allows up to 0.025 A when no range is applied, or when the applied range equals 10
            // as judged by MathHelper.AreEqual.
            RuleFor(s => s.VoltageSourceCurrentLimit)
                .Must(limit => limit > 0 && limit <= 0.025)
                    .When(s => s.ApplyVoltageSourceCurrentLimit && (!s.ApplyVoltageSourceRangeInVolts || 
                        MathHelper.AreEqual(s.VoltageSourceRangeInVolts, 10)))
                    .WithMessage("Voltage source current limit must be greater than 0 and less than or equal to 25mA");

            // Ranges above 20 use the tighter 0.0025 A cap. Example: with a range of 50 and a
            // limit of 0.01, validation fails with the 2.5mA message.
            RuleFor(s => s.VoltageSourceCurrentLimit)
                .Must(limit => limit > 0 && limit <= 0.0025)
                    .When(s => s.ApplyVoltageSourceCurrentLimit && s.ApplyVoltageSourceRangeInVolts && 
                               s.VoltageSourceRangeInVolts > 20)
                    .WithMessage("Voltage source current limit must be greater than 0 and less than or equal to 2.5mA");
        }

        private void BuildFilterRules()
        {
            // The included validator's rules run as part of this validator's result.
            Include(new DeviceSettingsValidator());

            RuleFor(s => s.MedianFilterRank)
                .InclusiveBetween(1, 5)
                .When(s => s.ApplyMedianFilterRank)
                .WithMessage("Median filter rank must be between 1 and 5");

            RuleFor(s => s.DigitalFilterCount)
                .InclusiveBetween(2, 100)
                .When(s => s.ApplyDigitalFilterCount)
                .WithMessage("Digital filter count must be between 2 and 100");
        }
    }
}
