/*
 * Validates a Ki6487 configuration node. It requires exactly one check that a device is chosen,
 * and, once one is chosen, that the device is not marked Invalid.
 */
using PrisaDex.MCSPlatform.Resources;
using PrisaDex.MeasurementSteps.Views;
using FluentValidation;

namespace PrisaDex.MeasurementSteps.Validators
{
    public class Ki6487ConfigurationNodeValidator : AbstractValidator<Ki6487ConfigurationNode>
	{
        public Ki6487ConfigurationNodeValidator()
        {
            BuildRules();
        }

        private void BuildRules()
        {
            RuleFor(n => n.DeviceMetadata.Count)
                .Must(count => count > 0)
                .WithMessage(McsPlatformResources.Instrument_NotSelected);

            // The guard keeps the second rule from reading Invalid on a missing device, so an
            // empty selection reports only the not-selected message.
            When(n =>
                n.SelectedInstrument != null && n.DeviceMetadata.Count > 0, () =>
                {
                    RuleFor(n => n.SelectedInstrument)
                        .Must(selected => !selected.Invalid)
                        .WithMessage(McsPlatformResources.Instrument_NotPresent); 
                }); 
        }
	}
}
