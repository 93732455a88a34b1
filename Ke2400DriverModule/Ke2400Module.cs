/*
 * Module initialization for a SourceMeter driver, run after the sequence module. OnInitialized
 * stores the container, registers a factory that builds a simulator from settings, and adds the
 * configuration node to the serializer's known types for two sequence containers. It then
 * registers the driver and the sequence node with their registries. The stored container is shared
 * with Ke2400DriverFactory, so it must be assigned before the driver is registered.
 */
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.Models;
using PrisaDex.MeasurementSteps;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Modularity;
using System;
using PrisaDex.MCSPlatform.Sequence.Enums;
using System.Windows.Controls;

namespace PrisaDex
{
    [ModuleDependency("SequenceModule")]
    public sealed class Ke2400Module : IModule
    {
        public const string KeithleyGroupName = "Keithley Instruments";

        /// <summary>
        /// Set in OnInitialized and read by Ke2400DriverFactory; it is null until initialization,
        /// so the factory cannot run before then.
        /// </summary>
        private IContainerProvider container;

        public void OnInitialized(IContainerProvider containerProvider)
        {
            container = containerProvider;

            // The registered factory builds a new simulator from whatever settings the caller
            // passes, so each call yields a separate instance.
            container.RegisterCustomFactory<Func<Ke2400Settings, Ke2400Simulator>>(() =>
                new Func<Ke2400Settings, Ke2400Simulator>(settings => new Ke2400Simulator(settings)));

            // Needed to be able to serialize/deserialize Keithley 2400 specific sequence nodes.
            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(Ke2400ConfigurationNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(Ke2400ConfigurationNode));

            var driverRegistry = containerProvider.Resolve<IDriverRegistry>();
            RegisterKe2400Driver(driverRegistry);

            IGeneratedSequenceNodeRegistry nodeRegistry = containerProvider.Resolve<IGeneratedSequenceNodeRegistry>();
            RegisterNodes(nodeRegistry);
        }

        private void RegisterKe2400Driver(IDriverRegistry registry)
        {
            // A driver with null settings is built first and handed to the registry, together with
            // a factory that builds configured drivers from given settings.
            Ke2400Driver driver = Ke2400DriverFactory(null);
            registry.Register(driver, 
                settings => Ke2400DriverFactory(settings));
        }

        private Ke2400Driver Ke2400DriverFactory(DeviceSettings settings)
        {
            var driver = container.Resolve<Ke2400Driver>();
            // Settings are assigned after resolution, so the returned driver carries the caller's
            // settings, or null for the instance made at registration.
            driver.Settings = settings;
            return driver;
        }

        //=============================================================================

        private void RegisterNodes(IGeneratedSequenceNodeRegistry nodeRegistry)
        {
            const string description = "Changes the settings on a Keithley 2400 SourceMeter instrument";

            Image groupImage = ImageResourceLoader.LoadImageFromAssembly("Ke2400DriverModule", "Keithley Instruments.png");
            // The group is added before the node info that names it through KeithleyGroupName.
            nodeRegistry.AddGroup(KeithleyGroupName, groupImage);

            Image nodeImage = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");

            var nodeInfo = new StepNodeInfo(typeof(Ke2400ConfigurationNode), NodeCategory.SourceMeter,
                "Keithley 2400 SourceMeter Configuration",
                description, "Electrical", KeithleyGroupName, nodeImage);

            nodeRegistry.Register(nodeInfo);
        }
    }
}
