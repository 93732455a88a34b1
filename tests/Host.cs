using System;
using System.Linq;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;

// The modules register with the host's static services (known types, container locator): one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace KeithleyDrivers.Tests
{
    /// <summary> Does the host's part: the container with the host's services, and the started modules. </summary>
    public sealed class Host
    {
        /// <summary>
        /// Every service is registered, and the locator is pointed at this container, before any
        /// module starts, because the modules are handed this container in OnInitialized.
        /// </summary>
        public Host(params IModule[] modules)
        {
            Register<IDriverRegistry>(Drivers);
            // Mono cannot load a node registry (its members take WPF images): RegisterNodes fails before it is used.
            Register<IGeneratedSequenceNodeRegistry>(null);
            Register<IDataFeedEngine>(DataFeed);
            Register<IUserPreferences>(new UserPreferences());
            Register<ILoggerFacade>(new ConsoleLogger());
            Register<ICommunicator>(new Communicator());
            Register<IEventAggregator>(new EventAggregator());
            Register<IGlobalExecutionService>(new GlobalExecutionService());
            Register<IHelpService>(new HelpService());
            Register<IRegionManager>(Regions);
            ContainerLocator.Container = Container;
            foreach (var module in modules)
            {
                // The filter lets through only failures that name PresentationFramework; any other
                // exception from a module propagates and fails the test.
                try
                {
                    module.OnInitialized(Container);
                }
                catch (Exception e) when (e.Message.Contains("PresentationFramework"))
                {
                    // The node registration, last in OnInitialized, needs WPF, which Mono lacks.
                }
            }
        }

        public ContainerExtension Container { get; } = new ContainerExtension();

        public DriverRegistry Drivers { get; } = new DriverRegistry();

        public DataFeedEngine DataFeed { get; } = new DataFeedEngine();

        public RecordingRegionManager Regions { get; } = new RecordingRegionManager();

        /// <summary> The pane of the driver last connected. </summary>
        public MonitorPaneTemplate Pane { get; private set; }

        public T Resolve<T>() => Container.Resolve<T>();

        /// <summary>
        /// Builds the driver through its module's registration on settings that choose the simulator (or, given an
        /// instrument, the GPIB interface wired to it), gives it a pane and connects it.
        /// </summary>
        public TDriver Connected<TDriver>(string driverName, DeviceSettings settings, Instrument instrument = null) where TDriver : InstrumentDriverBase
        {
            if (instrument == null)
            {
                settings.Simulated();
            }
            else
            {
                // Registered before the driver is created, so that the driver built below can be
                // given the instrument as its communicator.
                Register<ICommunicator>(instrument);
                // First throws when the settings offer no GPIB interface, so this path suits only
                // drivers whose settings list one.
                settings.CurrentInterface = settings.Interfaces.First(i => i.Name.StartsWith("GPIB")).Name;
            }
            var driver = (TDriver)Drivers.Create(driverName, settings);
            // The pane is attached before connecting, and Pane is replaced on every call.
            Pane = MonitorPane.Attach(driver);
            driver.Connected = true;
            return driver;
        }

        private void Register<T>(T instance) => Container.RegisterInstance(typeof(T), instance);
    }
}
