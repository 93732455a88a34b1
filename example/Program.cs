/*
 * Builds a Prism-style container holding the shared services and publishes it through
 * ContainerLocator. It then initializes the Keithley modules against that container, which fills
 * the driver and sequence-node registries. The contents of both registries are printed. Each
 * registered driver sample is then created with its default settings, given a monitor pane,
 * connected, refreshed once, read through Reading, and disconnected again.
 */
using System;
using System.Linq;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using PrisaDex;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;

namespace Example
{
    /// <summary>
    /// Does the host's part (MCSPlatform loads the modules): starts the four Keithley modules with the stand-in
    /// services, then runs each registered driver in simulation in a monitor pane. Needs WPF: Windows only.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var container = new ContainerExtension();
            var drivers = new DriverRegistry();
            var nodes = new GeneratedSequenceNodeRegistry();
            // The registries are also kept in locals, so Main can list what the modules register
            // into them once OnInitialized has run.
            container.RegisterInstance(typeof(IDriverRegistry), drivers);
            container.RegisterInstance(typeof(IGeneratedSequenceNodeRegistry), nodes);
            container.RegisterInstance(typeof(IDataFeedEngine), new DataFeedEngine());
            container.RegisterInstance(typeof(IUserPreferences), new UserPreferences());
            container.RegisterInstance(typeof(ILoggerFacade), new ConsoleLogger());
            container.RegisterInstance(typeof(ICommunicator), new Communicator());
            container.RegisterInstance(typeof(IEventAggregator), new EventAggregator());
            container.RegisterInstance(typeof(IGlobalExecutionService), new GlobalExecutionService());
            container.RegisterInstance(typeof(IHelpService), new HelpService());
            // This is set before any module initializes, so code that resolves through
            // ContainerLocator during OnInitialized sees the same registrations as the container
            // passed in.
            ContainerLocator.Container = container;

            foreach (var module in new IModule[] { new Ke2400Module(), new Ke2182Module(), new Ke6220Module(), new Ki6487Module() })
            {
                module.OnInitialized(container);
            }

            Console.WriteLine("Drivers: " + string.Join(", ", drivers.Samples.Select(d => d.FriendlyName)));
            Console.WriteLine("Sequence nodes: " + string.Join(", ", nodes.Nodes.Select(n => n.FriendlyName)));

            var panes = new MonitorPaneTemplateService();
            foreach (var sample in drivers.Samples)
            {
                var settings = sample.GetDefaultSettings();
                // Selects the first listed interface; a sample whose settings list no interfaces
                // would throw here.
                settings.CurrentInterface = settings.Interfaces[0].Name;
                var driver = drivers.Create(sample.DriverName, settings);

                driver.AddToMonitorPane(panes);
                // Treats the last entry of Templates.Values as the pane this driver just added, so
                // AddToMonitorPane must add one template per driver.
                var pane = panes.Templates.Values.Last();
                driver.Connected = true;
                pane.RefreshTimer.RaiseTick();

                Console.WriteLine($"{pane.Header}: status '{pane.Status}', value '{pane.Value}'");
                Console.WriteLine("  " + Reading(driver));
                driver.Connected = false;
            }
        }

        /// <summary>
        /// Chooses a demonstration per concrete driver type: source types are set to a level first
        /// (for example 1e-3 A for the current sources), and any other driver type yields an empty
        /// string, so only the indent is printed.
        /// </summary>
        private static string Reading(InstrumentDriverBase driver)
        {
            switch (driver)
            {
                case Ke2400Driver sourceMeter:
                    // Sources 1.0 V, then takes a measurement with Read(1000).
                    sourceMeter.Voltage(1.0);
                    return $"1 V sourced, {sourceMeter.Read(1000)} measured";
                case Ke2182Driver nanovoltmeter:
                    return $"{nanovoltmeter.Read(1000)} V read";
                case Ke6220Driver currentSource:
                    currentSource.Current(1e-3);
                    return $"{currentSource.CurrentAmplitude} A sourced";
                case Ke6221Driver currentSource:
                    currentSource.Current(1e-3);
                    return $"{currentSource.CurrentAmplitude} A sourced";
                case Ki6487Driver picoammeter:
                    return $"{picoammeter.Read(1000)} read";
                default:
                    return string.Empty;
            }
        }
    }
}
