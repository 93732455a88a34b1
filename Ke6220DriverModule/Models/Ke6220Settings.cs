/*
 * Settings for the KI6220 driver. It reuses the shared Ke622X settings base, marks the device as
 * DC-only and gives it its own name and logger.
 */
using MCSPlatformCommon.Settings;

namespace PrisaDex.Models
{
    public class Ke6220Settings : Ke622XSettingsBase
    {
        #region Constructors and Destructors

        public const string DriverName = "KI6220";

        public Ke6220Settings()
        {
            Name = DriverName;
            CommunicationLoggerName = @"KI6220CommunicationLogger";
            // Leaving this false tells the shared Ke622X code that this model has no AC output.
            SupportsAc = false;
        }

        #endregion

        /// <summary>
        /// Returns a fresh KI6220 instance, so new settings keep this model's defaults.
        /// </summary>
        protected override DeviceSettings CreateNewSettings()
        {
            return new Ke6220Settings();
        }
    }
}
