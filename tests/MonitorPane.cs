using System;
using System.Linq;
using System.Reflection;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Prism.Regions;

namespace KeithleyDrivers.Tests
{
    public static class MonitorPane
    {
        /// <summary>
        /// NonPublic is needed because the template field and the refresh and channel methods are
        /// not public.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Does what the driver's AddToMonitorPane does, less the WPF view that Mono cannot create: gives the driver a
        /// stand-in pane template through its own template field (or Ke622XDriverBase's protected MonitorPaneTemplate
        /// setter, which hooks the refresh itself), calls its own InstantiateDataChannels, and hooks its own refresh
        /// handler to the timer's Tick.
        /// </summary>
        public static MonitorPaneTemplate Attach(InstrumentDriverBase driver)
        {
            var pane = new MonitorPaneTemplate(driver);
            var type = driver.GetType();
            var field = type.GetField("monitorPaneTemplate", Members);
            if (field != null)
            {
                field.SetValue(driver, pane);
                var refresh = type.GetMethod("DataChannelTimer_Tick", Members);
                // Binds the driver's own handler to this driver; CreateDelegate throws unless it
                // has the (object, EventArgs) shape.
                pane.RefreshTimer.Tick += (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), driver, refresh);
            }
            else
            {
                // GetSetMethod(true) also returns a non-public setter.
                type.GetProperty(nameof(InstrumentDriverBase.MonitorPaneTemplate)).GetSetMethod(true).Invoke(driver, new object[] { pane });
            }
            // Called once the template is set, following the order described above.
            type.GetMethod("InstantiateDataChannels", Members).Invoke(driver, null);
            return pane;
        }

        /// <summary> Chooses the simulator interface of the settings. </summary>
        public static TSettings Simulated<TSettings>(this TSettings settings) where TSettings : DeviceSettings
        {
            // Relies on the simulator being the first entry in Interfaces.
            settings.CurrentInterface = settings.Interfaces[0].Name;
            return settings;
        }
    }

    /// <summary> The host's region manager as far as the settings need it: records the navigation requested. </summary>
    public sealed class RecordingRegionManager : IRegionManager
    {
        public string Target { get; private set; }

        public NavigationParameters Parameters { get; private set; }

        /// <summary>
        /// Keeps only the latest request and never invokes the callback.
        /// </summary>
        public void RequestNavigate(string regionName, string target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
        {
            Target = target;
            Parameters = navigationParameters;
        }
    }
}
