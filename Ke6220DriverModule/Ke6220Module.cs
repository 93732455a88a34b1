/*
 * Registers both current-source drivers, their simulators and their sequencer step nodes when the
 * module starts. OnInitialized first stores the container, because the driver factories resolve
 * drivers from it. It then registers the simulator factories and makes both configuration node
 * types known to the serializer. Next it gives the driver registry a sample driver and a factory
 * lambda for each model. Finally it adds the toolbox group and the two step nodes.
 */
using System;
using PrisaDex.Models;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Modularity;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MLInfrastructure;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MCSPlatform.Sequence.Enums;
using PrisaDex.MeasurementSteps;
using PrisaDex.MCSPlatform.Models;

namespace PrisaDex
{
    /// <summary>
    /// Prism's ModuleDependency makes SequenceModule initialize before this module.
    /// </summary>
    [ModuleDependency("SequenceModule")]
    public sealed class Ke6220Module : IModule
    {
        public const string KeithleyGroupName = "Keithley Instruments";

        private IContainerProvider container;
        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Must be assigned before RegisterKe6220Driver and RegisterKe6221Driver run, since
            // their factories call container.Resolve.
            this.container = containerProvider;
            // Each simulator factory casts the base settings to its own model's settings type, so
            // passing the other model's settings throws InvalidCastException.
            container.RegisterCustomFactory<Func<Ke622XSettingsBase, Ke6220Simulator>>(() => { return new Func<Ke622XSettingsBase, Ke6220Simulator>(settings => new Ke6220Simulator((Ke6220Settings)settings)); });
            container.RegisterCustomFactory<Func<Ke622XSettingsBase, Ke6221Simulator>>(() => { return new Func<Ke622XSettingsBase, Ke6221Simulator>(settings => new Ke6221Simulator((Ke6221Settings)settings)); });

            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(Ke6220ConfigurationNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(Ke6220ConfigurationNode));
            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(Ke6221ConfigurationNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(Ke6221ConfigurationNode));

            var driverRegistry = containerProvider.Resolve<IDriverRegistry>();
            RegisterKe6220Driver(driverRegistry);
            RegisterKe6221Driver(driverRegistry);

            var nodeRegistry = containerProvider.Resolve<IGeneratedSequenceNodeRegistry>();
            RegisterNodes(nodeRegistry);
            

        }

        private Ke6220Driver Ke6220DriverFactory(DeviceSettings settings)
        {
            // Resolves a driver from the container, then assigns the settings. With null, as in
            // the registration below, the driver is left without settings.
            var driver = container.Resolve<Ke6220Driver>();
            driver.Settings = settings;
            return driver;
        }

        private Ke6221Driver Ke6221DriverFactory(DeviceSettings settings)
        {
            var driver = container.Resolve<Ke6221Driver>();
            driver.Settings = settings;
            return driver;
        }

        private void RegisterKe6220Driver(IDriverRegistry registry)
        {
            // The sample driver, built with null settings, is registered together with a lambda
            // that the registry can call with DeviceSettings to build configured drivers.
            var sampleDriver = Ke6220DriverFactory(null);
            registry.Register(sampleDriver, (settings) => Ke6220DriverFactory(settings));
        }

        private void RegisterKe6221Driver(IDriverRegistry registry)
        {
            var sampleDriver = Ke6221DriverFactory(null);
            registry.Register(sampleDriver, (settings) => Ke6221DriverFactory(settings));
        }

        private void RegisterNodes(IGeneratedSequenceNodeRegistry nodeRegistry)
        {
            // The group icon resource is named after the group, e.g. 'Keithley Instruments.png',
            // so renaming KeithleyGroupName also changes which image is loaded.
            var groupImage = ImageResourceLoader.LoadImageFromAssembly("Ke6220DriverModule", KeithleyGroupName + ".png");

            // Create your own group in the sequencer to contain the instrument nodes
            nodeRegistry.AddGroup(KeithleyGroupName, groupImage);

            var nodeImage = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");
            var description = "Changes the settings on a Keithley 6220 instrument";

            // Register step node
            var nodeInfo = new StepNodeInfo(
                    nodeType: typeof(Ke6220ConfigurationNode),
                    category: NodeCategory.Instrument,
                    friendlyName: "Keithley 6220 DC Current Source Configuration",
                    description: description,
                    group: "Electrical",
                    toolboxNodeGroup: KeithleyGroupName,
                    image: nodeImage
            );
            nodeRegistry.Register(nodeInfo);

            nodeImage = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");
            description = "Changes the settings on a Keithley 6221 instrument";

            // The second step node shares the 'Electrical' group and the toolbox group with the
            // first. Only its node type, name and description differ.
            nodeInfo = new StepNodeInfo(
                    nodeType: typeof(Ke6221ConfigurationNode),
                    category: NodeCategory.Instrument,
                    friendlyName: "Keithley 6221 AC and DC Current Source Configuration",
                    description: description,
                    group: "Electrical",
                    toolboxNodeGroup: KeithleyGroupName,
                    image: nodeImage
            );
            nodeRegistry.Register(nodeInfo);


        }
    }
}
