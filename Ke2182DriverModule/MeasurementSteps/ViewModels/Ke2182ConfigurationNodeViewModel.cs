/*
 * Provides the editor view model for the nanovoltmeter configuration step. It wraps the node given
 * by SetModel and hands the node's settings object to a child settings view model, so edits in the
 * settings view change that same object. It also supplies the help topic and the driver type used
 * to filter devices, and it returns itself as the navigation result.
 */
using System;
using PrisaDex;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Resources;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MLInfrastructure.Exceptions;
using PrisaDex.MLInfrastructure.PrismExtensions;
using PrisaDex.ViewModels;
using MCSPlatformCommon.Interfaces;
using Prism.Events;

namespace PrisaDex.MeasurementSteps.ViewModels
{
    public class Ke2182ConfigurationNodeViewModel : ProfileNodeViewModelBase<Ke2182ConfigurationNode>
    {
        public Ke2182ConfigurationNodeViewModel(IHelpService helpService,
            IGlobalExecutionService globalExecutionService,
            IEventAggregator eventAggregator) : base(helpService, null)
        {
            IsEnabled = true;
            // Built once here; SetModel later points it at each node's settings.
            SettingsViewModel = new Ke2182SettingsViewModel(eventAggregator, globalExecutionService);
        }

        public Ke2182ConfigurationNode Node { get; private set; }

        public Ke2182SettingsViewModel SettingsViewModel { get; }

        public Type DeviceFilterType => typeof(Ke2182Driver);

        public override string HelpTarget => "Ke2182DriverModule";

        public override string HelpContext => "Keithley2182Settings.html";

        public override void SetModel(Node node)
        {
            base.SetModel(node);
            // The cast assumes the platform only passes this view model nodes of this step type.
            Node = (Ke2182ConfigurationNode)node;
            SettingsViewModel.Settings = Node.Settings;
        }

        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            // The view model itself is returned, so the caller can read Node and the settings
            // after editing.
            navigationReturn.ReturnValue = this;
        }
    }
}
