/*
 * Sets the validation rules for the nanovoltmeter configuration step: a device must be chosen, and
 * a chosen device must not be marked invalid.
 */
using FluentValidation;
using PrisaDex.MCSPlatform.Resources;
using PrisaDex.MeasurementSteps;
using MCSPlatformCommon.Models;

namespace PrisaDex.MeasurementSteps.Validators
{
    public class Ke2182ConfigurationNodeValidator : FluentValidation.AbstractValidator<Ke2182ConfigurationNode>
    {
        public Ke2182ConfigurationNodeValidator()
        {
            BuildRules();
        }

        private void BuildRules()
        {
            RuleFor(n => n.DeviceMetadata.Count)
                .Must(count => count > 0)
                .WithMessage(McsPlatformResources.Instrument_NotSelected);

            // Runs only when a device exists, so an empty selection yields just the not-selected
            // message, not two errors.
            RuleFor(n => n.SelectedInstrument)
                .Must(selected => !selected.Invalid)
                .When(n => n.SelectedInstrument != null &&
                        n.DeviceMetadata.Count > 0)
                .WithMessage(McsPlatformResources.Instrument_NotPresent);
        }
    }
}
