/*
 * Edits a Ke2400ConfigurationNode. SetModel stores the node and hands its Settings object to a
 * settings view model created once in the constructor; navigation then returns this view model.
 */
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MLInfrastructure.PrismExtensions;
using PrisaDex.ViewModels;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Events;
using System;

namespace PrisaDex.MeasurementSteps.ViewModels
{
    public class Ke2400ConfigurationNodeViewModel : ProfileNodeViewModelBase<Ke2400ConfigurationNode>
    {
        public Ke2400ConfigurationNodeViewModel(IHelpService helpService, IUserPreferences userPreferences, IGlobalExecutionService globalExecutionService, IEventAggregator eventAggregator) : base(helpService, null)
        {
            IsEnabled = true;
            SettingsViewModel = new Ke2400SettingsViewModel(eventAggregator, userPreferences, globalExecutionService);
        }

        public Ke2400ConfigurationNode Node { get; private set; }
        public Ke2400SettingsViewModel SettingsViewModel { get; }

        /// <summary>
        /// Exposes Ke2400Driver as the type by which devices are filtered for this node.
        /// </summary>
        public Type DeviceFilterType => typeof(Ke2400Driver);

        public override string HelpTarget => "Ke2400DriverModule";
        public override string HelpContext => "KI2400DriverSettings.html";

        public override void SetModel(MCSPlatform.Models.Node node)
        {
            base.SetModel(node);
            Node = (Ke2400ConfigurationNode)node;
            // This runs after base.SetModel and the cast. Passing a node that is not a
            // Ke2400ConfigurationNode makes the cast throw InvalidCastException before the
            // settings are rebound.
            SettingsViewModel.Settings = Node.Settings;
        }

        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            navigationReturn.ReturnValue = this;
        }
    }
}
