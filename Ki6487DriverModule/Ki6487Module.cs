/*
 * Hooks the Keithley 6487 support into the host when Prism initializes the module. It makes a
 * Ki6487Simulator factory available from the container and registers the 6487 configuration node
 * as a known type for ProfileSequence and NodeList. It then registers a driver with the host's
 * driver registry and adds the node and its Keithley Instruments group to the generated sequence
 * node registry. The container provider is stored first because the driver factory resolves
 * drivers from it, both during registration and on each later call.
 */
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

namespace PrisaDex
{
    /// <summary>
    /// Prism loads and initializes the module named SequenceModule before this one, so this module
    /// starts only after the sequence module is up.
    /// </summary>
    [ModuleDependency("SequenceModule")]
    public sealed class Ki6487Module : IModule
    {
        /// <summary>
        /// One name serves as both the registered group's key and the node's toolbox group, which
        /// ties the node to that group.
        /// </summary>
        public const string KeithleyGroupName = "Keithley Instruments";

        /// <summary>
        /// Set at the start of OnInitialized and read by Ki6487DriverFactory, so the factory cannot
        /// work before OnInitialized has run.
        /// </summary>
        private IContainerProvider container;

        public void OnInitialized(IContainerProvider containerProvider)
        {
            container = containerProvider;

            // Each call of the registered Func builds a new simulator from the settings passed to
            // it.
            container.RegisterCustomFactory<Func<Ki6487Settings, Ki6487Simulator>>(() =>
                new Func<Ki6487Settings, Ki6487Simulator>(settings => new Ki6487Simulator(settings)));

            // Needed to be able to serialize/deserialize Keithley 6487 specific sequence nodes.
            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(Ki6487ConfigurationNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(Ki6487ConfigurationNode));

            // Runs after the container field is set, because registering the driver already calls
            // the factory, which resolves from it.
            var driverRegistry = containerProvider.Resolve<IDriverRegistry>();
            RegisterKi6487Driver(driverRegistry);

            IGeneratedSequenceNodeRegistry nodeRegistry = containerProvider.Resolve<IGeneratedSequenceNodeRegistry>();
            RegisterNodes(nodeRegistry);
        }

        private void RegisterKi6487Driver(IDriverRegistry registry)
        {
            // The sample driver is built with null settings, so it carries no configured
            // instrument; the factory lambda builds drivers for given settings later.
            Ki6487Driver driver = Ki6487DriverFactory(null);
            registry.Register(driver,
                settings => Ki6487DriverFactory(settings));
        }

        /// <summary>
        /// Resolves a driver from the container and assigns the settings, which may be null.
        /// Whether each call yields a new driver depends on how the container registers
        /// Ki6487Driver.
        /// </summary>
        private Ki6487Driver Ki6487DriverFactory(DeviceSettings settings)
        {
            var driver = container.Resolve<Ki6487Driver>();
            driver.Settings = settings;
            return driver;
        }

        //=============================================================================

        private void RegisterNodes(IGeneratedSequenceNodeRegistry nodeRegistry)
        {
            const string description = "Changes the settings on a Keithley 6487 Picoammeter and Voltage Source instrument";

            // The group image is loaded from this module's assembly and the node image from the
            // MCSPlatform.Sequence assembly.
            Image groupImage = ImageResourceLoader.LoadImageFromAssembly("Ki6487DriverModule", "Keithley Instruments.png");
            nodeRegistry.AddGroup(KeithleyGroupName, groupImage);

            Image nodeImage = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");

            // Puts the configuration node in the Instrument category under the Keithley group,
            // with its title text, the description above and the node image.
            var nodeInfo = new StepNodeInfo(typeof(Ki6487ConfigurationNode), NodeCategory.Instrument,
                Ki6487ConfigurationNode.TitleText,
                description, "Electrical", KeithleyGroupName, nodeImage);

            nodeRegistry.Register(nodeInfo);
        }
    }
}
