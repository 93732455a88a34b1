/*
 * Edits a Ki6487 configuration node. It wraps the node for the base profile-node view model and
 * exposes a settings view model that is built once in the constructor. SetModel must run before
 * Node is used: it stores the node and hands the node's Settings to the settings view model. The
 * view model also supplies the driver type and help topic for this step.
 */
using System;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MLInfrastructure.PrismExtensions;
using PrisaDex.ViewModels;
using MCSPlatformCommon.Interfaces;
using Prism.Events;

namespace PrisaDex.MeasurementSteps.ViewModels
{
    public sealed class Ki6487ConfigurationNodeViewModel : ProfileNodeViewModelBase<Ki6487ConfigurationNode>
    {
        public Ki6487ConfigurationNodeViewModel(IHelpService helpService, IUserPreferences userPreferences, IGlobalExecutionService globalExecutionService, IEventAggregator eventAggregator)
            : base(helpService, null)
        {
            IsEnabled = true;
            SettingsViewModel = new Ki6487SettingsViewModel(eventAggregator, userPreferences, globalExecutionService);
        }

        public Type DeviceFilterType
        {
            // Returns the driver type this step works with.
            get { return typeof(Ki6487Driver); }
        }

        public override string HelpContext
        {
            get { return "Ki6487Settings.html"; }
        }

        public override string HelpTarget
        {
            get
            {
                return "Ki6487DriverModule";
            }
        }

        public Ki6487ConfigurationNode Node { get; private set; }

        public Ki6487SettingsViewModel SettingsViewModel { get; }

        public override void SetModel(Node node)
        {
            base.SetModel(node);
            // The cast throws if a node of another type is passed.
            Node = (Ki6487ConfigurationNode)node;
            SettingsViewModel.Settings = Node.Settings;
        }

        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            // Navigation returns this view model itself, so the caller receives the node and
            // settings being edited.
            navigationReturn.ReturnValue = this;
        }
    }
}
