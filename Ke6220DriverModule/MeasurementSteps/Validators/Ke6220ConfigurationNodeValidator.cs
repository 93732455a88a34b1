/*
 * Validates a Ke6220 configuration node with FluentValidation. An empty device metadata list fails
 * with the not-selected message, and a selected instrument flagged Invalid fails with the
 * not-present message.
 */
using FluentValidation;
using PrisaDex.MCSPlatform.Models;
using static PrisaDex.MCSPlatform.Resources.McsPlatformResources;

namespace PrisaDex.MeasurementSteps.Validators
{
   public class Ke6220ConfigurationNodeValidator : AbstractValidator<Ke6220ConfigurationNode>
   {
      public Ke6220ConfigurationNodeValidator()
      {
         BuildRules();
      }

      private void BuildRules()
      {
         RuleFor( n => n.DeviceMetadata.Count ).Must( count => count > 0 ).WithMessage( Instrument_NotSelected );

         // The When guard skips this rule when nothing is selected or the list is empty. An empty
         // list therefore reports only the not-selected message, and Invalid is never read on a
         // null instrument.
         RuleFor( n => n.SelectedInstrument ).Must( selected => !selected.Invalid )
                                             .When( node => node.SelectedInstrument != null && node.DeviceMetadata.Count > 0 )
                                             .WithMessage( Instrument_NotPresent );
      }
   }
}
