using System;
using System.Collections.Generic;
using System.Globalization;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Settings;

namespace KeithleyDrivers.Tests
{
    /// <summary>
    /// An instrument on the host communicator's line, for the drivers' instrument paths: keeps every command it is
    /// sent, and answers a query from its replies, "0" where it has none.
    /// </summary>
    public sealed class Instrument : ICommunicator
    {
        public List<string> Sent { get; } = new List<string>();

        public Dictionary<string, string> Replies { get; } = new Dictionary<string, string>();

        public void Open(InterfaceSettings interfaceSettings) { }

        public void Close() { }

        public string Query(string command)
        {
            Sent.Add(command);
            // An unknown query gets "0" rather than an error, so a test needs replies only for the
            // queries it checks.
            return Replies.TryGetValue(command, out var reply) ? reply : "0";
        }

        public void Write(string command) => Sent.Add(command);

        /// <summary>
        /// Nothing written is queued for reading, so every read gives "0".
        /// </summary>
        public string Read() => "0";

        /// <summary> Runs the action under a culture that writes numbers with a decimal comma (de-DE), then puts the culture back. </summary>
        public static void WithCommaDecimals(Action action)
        {
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE, 0.5 formats as "0,5", so a driver that formats with the current culture
            // sends numbers the instrument paths reject.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                action();
            }
            finally
            {
                // This runs even when the action throws, so the tests that follow keep the
                // thread's original culture.
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
