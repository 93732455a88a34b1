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
            RuleFor(s => s.VoltageCompliance)
                .InclusiveBetween(0.1, 105)
                .When(s => s.ApplyVoltageCompliance)
                .WithMessage(@"Voltage compliance (peak) must be between {0} V and {1} V".FormatWith(0.1, 105));
        }

        private void BuildOutputRules()
        {
            Include(new DeviceSettingsValidator());

            RuleFor(s => s.Shape)
                .IsInEnum()
                .When(s => s.ApplyShape)
                .WithMessage("Output Shape must be AC or DC");

            RuleFor(s => s.Frequency)
                .InclusiveBetween(0.001, 100000)
                .WithMessage(@"Frequency must be between {0} Hz and {1} Hz".FormatWith(0.001, 100000));

            RuleFor(s => s.Phase)
                .InclusiveBetween(0, 360)
                .WithMessage(@"Phase must be between {0} degrees and {1} degrees".FormatWith(0, 360));


            RuleFor(s => s.CurrentAmplitude)
                .InclusiveBetween(-0.105, 0.105)
                .When(s => s.ApplyCurrentAmplitude)
                .When(s => s.Shape.Equals(SourceShape.Dc))
                .WithMessage(@"Current must be between {0} A and {1} A when the output shape is set to DC".FormatWith(-0.105, 0.105));

            RuleFor(c => new
            {
                Shape = c.Shape,
                AcValueMode = c.AcValueMode,
                CurrentAmplitude = c.CurrentAmplitude
            })
                .Must(s =>
                {
                    var currentAmplitude = s.Shape == SourceShape.Sine && s.AcValueMode == AcValueMode.Rms
                        ? MathHelper.FromRms(s.CurrentAmplitude)
                        : s.CurrentAmplitude;

                    return currentAmplitude >= 2.0e-12 && currentAmplitude <= 0.105;
                })
                .When(s => s.ApplyCurrentAmplitude)
                .When(s => !s.Shape.Equals(SourceShape.Dc))
                .WithMessage(@"Peak Current must be between {0} A and {1} A when the output shape is set to AC".FormatWith(2.0e-12, 0.105));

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
            RuleFor(s => s.Range)
                .InclusiveBetween(-0.105, 0.105)
                .When(s => s.ApplyRange)
                .WithMessage(@"Range must be between {0} A and {1} A".FormatWith(-0.105, 0.105));
        }
    }
}
