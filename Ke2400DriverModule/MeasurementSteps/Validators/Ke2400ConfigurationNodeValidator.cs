/*
 * Validates a Ke2400 configuration node. It must have at least one device entry, and a selected
 * instrument must not be flagged Invalid.
 */
using FluentValidation;
using PrisaDex.MeasurementSteps;
using PrisaDex.MCSPlatform.Resources;
using System.Linq;

namespace PrisaDex.MeasurementSteps.Validators
{
    public class Ke2400ConfigurationNodeValidator : AbstractValidator<Ke2400ConfigurationNode>
    {

        public Ke2400ConfigurationNodeValidator() : base()
        {
            BuildRules();
        }

        private void BuildRules()
        {
            RuleFor(n => n.DeviceMetadata.Count)
                .Must(count => count > 0)
                .WithMessage(McsPlatformResources.Instrument_NotSelected);

            RuleFor(n => n.SelectedInstrument)
                .Must(selected => !selected.Invalid)
                .When(n => n.SelectedInstrument != null && n.DeviceMetadata.Count > 0)
                .WithMessage(McsPlatformResources.Instrument_NotPresent);
        }
    }
}
