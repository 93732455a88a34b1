/*
 * Settings for the KI6221 driver. It reuses the shared Ke622X settings base and, unlike the KI6220
 * settings, sets SupportsAc to true.
 */
using MCSPlatformCommon.Settings;

namespace PrisaDex.Models
{
    public class Ke6221Settings : Ke622XSettingsBase
    {
        #region Constructors and Destructors

        public const string DriverName = "KI6221";

        public Ke6221Settings()
        {
            Name = DriverName;
            CommunicationLoggerName = @"KI6221CommunicationLogger";
            SupportsAc = true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns a fresh KI6221 instance, so new settings keep the AC-capable defaults.
        /// </summary>
        protected override DeviceSettings CreateNewSettings()
        {
            return new Ke6221Settings();
        }

        #endregion
    }
}
