/*
 * Sets up the Keithley 2182 support when Prism initializes the module, which happens after
 * SequenceModule because of the declared dependency. It registers a factory that builds a
 * Ke2182Simulator from settings, and makes the configuration node a known serializer type under
 * both ProfileSequence and NodeList. It then gives the driver registry a prototype driver and a
 * settings-based factory. Finally it adds a Keithley group and one configuration step node to the
 * generated sequence node registry.
 */
#region Using Directives

using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Enums;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MeasurementSteps;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using PrisaDex.Models;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Modularity;
using System;
using System.Windows.Controls;

#endregion Using Directives

namespace PrisaDex
{
    [ModuleDependency("SequenceModule")]
    public sealed class Ke2182Module : IModule
    {
        public const string KeithleyGroupName = "Keithley Instruments";

        /// <summary>
        /// Stored so that Ke2182DriverFactory can resolve drivers whenever the registry calls it
        /// later.
        /// </summary>
        private IContainerProvider container;

        #region IModule Members

        public void OnInitialized(IContainerProvider containerProvider)
        {
            container = containerProvider;

            // register the custom factory
            container.RegisterCustomFactory<Func<Ke2182Settings, Ke2182Simulator>>(() => new Func<Ke2182Settings, Ke2182Simulator>(settings => new Ke2182Simulator(settings)));

            // Register serializable nodes in runtime sequences
            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(Ke2182ConfigurationNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(Ke2182ConfigurationNode));

            IDriverRegistry driverRegistry = containerProvider.Resolve<IDriverRegistry>();
            RegisterKe2182Driver(driverRegistry);

            IGeneratedSequenceNodeRegistry nodeRegistry = containerProvider.Resolve<IGeneratedSequenceNodeRegistry>();
            RegisterNodes(nodeRegistry);
        }

        #endregion IModule Members

        private void RegisterKe2182Driver(IDriverRegistry registry)
        {
            // The prototype comes from the same factory, with null settings, and is registered
            // together with the factory.
            Ke2182Driver dummyDriver = Ke2182DriverFactory(null);
            registry.Register(dummyDriver, Ke2182DriverFactory);
        }

        private Ke2182Driver Ke2182DriverFactory(DeviceSettings settings)
        {
            // The driver is resolved from the container, and then the given settings are assigned,
            // which may be null.
            Ke2182Driver driver = container.Resolve<Ke2182Driver>();
            driver.Settings = settings;
            return driver;
        }

        private void RegisterNodes(IGeneratedSequenceNodeRegistry nodeRegistry)
        {
            // The group icon comes from this module's assembly. The step icon comes from the
            // MCSPlatform.Sequence assembly.
            System.Windows.Controls.Image groupImage = ImageResourceLoader.LoadImageFromAssembly("Ke2182DriverModule", "Keithley Instruments.png");
            nodeRegistry.AddGroup(KeithleyGroupName, groupImage);

            Image stepImage = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");

            string description = "Changes the settings on a Keithley 2182 Nanovoltmeter instrument";
            // The node is listed as a Tool in the "Electrical" category, inside the Keithley group
            // added above.
            StepNodeInfo nodeInfo = new StepNodeInfo(
                typeof(Ke2182ConfigurationNode),
                NodeCategory.Tool,
                "Keithley 2182 Nanovoltmeter Configuration",
                description,
                "Electrical",
                KeithleyGroupName,
                stepImage);

            nodeRegistry.Register(nodeInfo);
        }
    }
}
