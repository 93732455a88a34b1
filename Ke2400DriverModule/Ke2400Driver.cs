using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Exceptions;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.Models;
using PrisaDex.ViewModels;
using PrisaDex.Views;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using MCSPlatformCommon.Utilities;
using static MCSPlatformCommon.Drivers.ScpiUtilities;

namespace PrisaDex
{
    /// <summary>
    /// Driver for the Keithley 2400 SourceMeter.
    /// </summary>
    [Scriptable]
    public class Ke2400Driver : InstrumentDriverBase, ISource, IMeter
    {
        /// <summary>The SourceAmplitude data channel name.</summary>
        public const string SourceAmplitudeDataChannelName = "SourceAmplitude";

        /// <summary>The Measurement data channel name.</summary>
        public const string MeasurementDataChannelName = "Measurement";

        /// <summary>The MeasurementRange data channel name.</summary>
        public const string MeasurementRangeDataChannelName = "MeasurementRange";

        /// <summary>The SourceRange data channel name.</summary>
        public const string SourceRangeDataChannelName = "SourceRange";

        /// <summary>The error message reported when read response is formatted unexpectedly.</summary>
        public const string ReadErrorMessage =
            "Read response was not formatted correctly.  The instrument may not be in single-measurement mode.";

        /// <summary>The topic to link to this driver from the help.</summary>
        public const string HelpTarget = "Ke2400DriverModule";

        /// <summary>
        /// Reported when an unsupported method is called.
        /// </summary>
        protected const string NotSupportedMessage = "This function is not supported on the KI 2400.";

        /// <summary>Data channel refresh interval in milliseconds.</summary>
        protected const int DataChannelRefreshInterval = 2000;

        /// <summary>
        /// A flags enumeration of the measurement status register options.
        /// </summary>
        [Scriptable]
        [Flags]
        [SuppressMessage("Microsoft.Design", "CA1027:MarkEnumsWithFlags")]
        public enum MeasurementStatusRegisterFlags
        {
            /// <summary>
            /// No error
            /// </summary>
            [Description("No error")]
            None = 0,

            /// <summary>
            /// Limit 1 Fail (L1)
            /// </summary>
            [Description("Limit 1 Fail (L1)")]
            Limit1Fail = 1 << 0,

            /// <summary>
            /// Low Limit 2 Fail (LL2)
            /// </summary>
            [Description("Low Limit 2 Fail (LL2)")]
            LowLimit2Fail = 1 << 1,

            /// <summary>
            /// High Limit 2 Fail (HL2)
            /// </summary>
            [Description("High Limit 2 Fail (HL2)")]
            HighLimit2Fail = 1 << 2,

            /// <summary>
            /// Low Limit 3 Fail (LL3)
            /// </summary>
            [Description("Low Limit 3 Fail (LL3)")]
            LowLimit3Fail = 1 << 3,

            /// <summary>
            /// High Limit 3 Fail (HL3)
            /// </summary>
            [Description("High Limit 3 Fail (HL3)")]
            HighLimit3Fail = 1 << 4,

            /// <summary>
            /// Limits Pass (LP)
            /// </summary>
            [Description("Limits Pass (LP)")]
            LimitsPass = 1 << 5,

            /// <summary>
            /// Reading Available (RAV)
            /// </summary>
            [Description("Reading Available (RAV)")]
            ReadingAvailable = 1 << 6,

            /// <summary>
            /// Reading Overflow (ROF)
            /// </summary>
            [Description("Reading Overflow (ROF)")]
            ReadingOverflow = 1 << 7,

            /// <summary>
            /// Buffer Available (BAV)
            /// </summary>
            [Description("Buffer Available (BAV)")]
            BufferAvailable = 1 << 8,

            /// <summary>
            /// Buffer Full (BFL)
            /// </summary>
            [Description("Buffer Full (BFL)")]
            BufferFull = 1 << 9,

            /// <summary>
            /// Limit 4 - Contact Check
            /// </summary>
            [Description("Limit 4 - Contact Check")]
            Limit4ContactCheck = 1 << 10,

            /// <summary>
            /// Output Enable Asserted (Int)
            /// </summary>
            [Description("Output Enable Asserted (Int)")]
            OutputEnableAsserted = 1 << 11,

            /// <summary>
            /// Over Temperature (OT)
            /// </summary>
            [Description("Over Temperature (OT)")]
            OverTemperature = 1 << 12,

            /// <summary>
            /// Over Voltage Protection (OVP)
            /// </summary>
            [Description("Over Voltage Protection (OVP)")]
            OverVoltageProtection = 1 << 13,

            /// <summary>
            /// Compliance (Comp)
            /// </summary>
            [Description("Compliance (Comp)")]
            Compliance = 1 << 14,

            /// <summary>
            /// Unused
            /// </summary>
            [Description("Unused")]
            Unused = 1 << 15,
        }

        /// <summary>
        /// outputEnabled is a cache written only by the OutputEnabled getter. The refresh loop uses
        /// it to decide whether to fetch a reading without querying the instrument.
        /// </summary>
        private readonly ILoggerFacade logger;
        private readonly IUserPreferences userPreferences;
        /// <summary>
        /// The event is set while no data channel refresh is running. DataChannelTimer_Tick resets
        /// it for the length of a refresh, and DisconnectCallback waits on it.
        /// </summary>
        private readonly ManualResetEventSlim refreshResetEvent;
        private readonly Func<Ke2400Settings> settingsFactory;
        private readonly Func<Ke2400Settings, Ke2400Simulator> simulatorFactory;
        /// <summary>
        /// This is assigned in AddToMonitorPane. LastSourceMode, LastMeasureFunction and the
        /// Connected setter all dereference it, so that call must come first.
        /// </summary>
        private IMonitorPaneTemplate monitorPaneTemplate;
        private bool outputEnabled;
        /// <summary>
        /// These cache the instrument's source mode and measure function. The refresh loop reads
        /// them while the timer runs.
        /// </summary>
        private SourceMode lastSourceMode;
        private MeasureFunction lastMeasureFunction;

        /// <summary>
        /// Initializes a new instance of the <see cref="Ke2400Driver"/> class.
        /// </summary>
        /// <param name="communicator">Communication with the instrument.</param>
        /// <param name="settingsFactory">Factory method to create a new default settings object.</param>
        /// <param name="simulatorFactory">Factory method to create a new simulator object.</param>
        /// <param name="dataFeedEngine">Data feed engine for instrument data channels.</param>
        /// <param name="logger">A logger to debug and trace messages.</param>
        /// <param name="userPreferences">User preferences to read/write user settings.</param>
        public Ke2400Driver(ICommunicator communicator, Func<Ke2400Settings> settingsFactory, Func<Ke2400Settings, Ke2400Simulator> simulatorFactory, MCSPlatformCommon.DataFeed.IDataFeedEngine dataFeedEngine, ILoggerFacade logger, IUserPreferences userPreferences)
            : base(communicator)
        {
            // Nothing in the constructor talks to the instrument. Connecting happens only through
            // the Connected setter.
            this.settingsFactory = settingsFactory;
            this.simulatorFactory = simulatorFactory;
            DataFeedEngine = dataFeedEngine;
            this.logger = logger;
            this.userPreferences = userPreferences;

            DriverName = "KI2400";
            Description = "Keithley 2400 SourceMeter";
            // The reported version is the assembly version of the concrete driver type.
            Version = Assembly.GetAssembly(GetType()).GetName().Version.ToString();
            DataChannels = new Dictionary<string, MCSPlatformCommon.DataFeed.DataChannel>();
            // The event starts set, meaning no refresh is in progress, so a disconnect before the
            // first tick does not wait.
            refreshResetEvent = new ManualResetEventSlim(true);
            // DisconnectCallback runs as part of disconnecting and holds back
            // DisconnectionComplete until any running refresh ends.
            RegisterDisconnectCallback(DisconnectCallback, 750);
            CancellationTokenSource = null;
        }

        /// <summary>
        /// Occurs when the instrument is finished disconnecting.
        /// </summary>
        public event EventHandler DisconnectionComplete;

        #region IDriver Members

        #region Status and Error Reporting

        /// <summary>
        /// Gets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public StatusRegister Status
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    // Simulation has no status byte, so the default value is returned with every
                    // bit clear.
                    return default(StatusRegister);
                }

                // The *STB? reply is parsed as an integer and reinterpreted bit for bit as the
                // register flags.
                return (StatusRegister)Query<int>("*STB?");
            }
        }

        /// <summary>
        /// Gets measurement status.
        /// </summary>
        /// <value>
        /// A flags enumeration containing the measurement status information.
        /// </value>
        [Scriptable]
        public MeasurementStatusRegisterFlags MeasurementStatus
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return MeasurementStatusRegisterFlags.None;
                }

                // Condition register bits map one to one onto MeasurementStatusRegisterFlags. Bits
                // without a named member are kept in the value.
                return (MeasurementStatusRegisterFlags)Query<int>("STATus:MEASurement:CONDition?");
            }
        }

        #endregion

        #region General Configuration

        /// <summary>
        /// Gets the name of the instrument driver.
        /// </summary>
        /// <value>
        /// The name of the instrument driver.
        /// </value>
        public override string DriverName { get; }

        /// <summary>
        /// Gets the user friendly name of the instrument.
        /// </summary>
        /// <value>
        /// The user friendly name of the instrument.
        /// </value>
        public override string FriendlyName => "Keithley 2400";

        /// <summary>
        /// Gets or sets a value indicating whether the instrument is connected.
        /// </summary>
        /// <value>
        /// <c>True</c> if connected; otherwise, <c>false</c>.
        /// </value>
        public override bool Connected
        {
            get => base.Connected;
            set
            {
                // Assigning the current state again is ignored, so the connect and disconnect
                // steps run once per transition.
                if (Connected == value)
                {
                    return;
                }

                // The refresh timer stops before the state changes, so no tick queries the
                // instrument mid-transition. It restarts only after a complete connect.
                StopDataChannelUpdates();

                // The base state changes first, so ThrowIfNotConnected passes for every setter
                // that ApplySettings calls.
                base.Connected = value;

                if (value)
                {
                    if (IsSimulated)
                    {
                        // Each connect builds a fresh simulator from the current settings. This
                        // must happen before ApplySettings, because every setter routes to
                        // Simulator when simulated.
                        Simulator = simulatorFactory(Ke2400Settings);
                    }

                    Log("Connected", Category.Debug);
                    // Settings are applied before OnConnectedComplete and before refreshing
                    // starts, so listeners and the first tick see the configured instrument. If
                    // ApplySettings throws, the remaining steps are skipped and the timer stays
                    // stopped.
                    ApplySettings();
                    OnConnectedComplete();

                    StartDataChannelUpdates();
                }
                else
                {
                    Log("Disconnected", Category.Debug);

                    // Channels are marked inactive before the simulator is dropped. The timer is
                    // not restarted on this path.
                    SetDataChannelsInactive();

                    Simulator = null;
                }
            }
        }

        /// <summary>
        /// Gets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        public Ke2400Settings Ke2400Settings => (Ke2400Settings)Settings;

        /// <summary>
        /// Gets the simulator needed when operating in simulation mode.
        /// </summary>
        /// <value>
        /// The simulator is required when operating in simulation mode and null otherwise.
        /// </value>
        public Ke2400Simulator Simulator { get; private set; }

        #endregion

        #region Caracteristic Configuration

        /// <summary>
        /// Gets a value indicating whether the AC source output mode is supported.
        /// </summary>
        /// <value>
        /// <c>True</c> if supported; otherwise, <c>false</c>.
        /// </value>
        [Scriptable]
        public bool IsAcSupported => false;

        /// <summary>
        /// Gets a value indicating whether this is a current source.
        /// </summary>
        /// <value>
        /// <c>True</c> if a current source; otherwise, <c>false</c>.
        /// </value>
        [Scriptable]
        public bool IsCurrentSource => true;

        /// <summary>
        /// Gets a value indicating whether this is a voltage source.
        /// </summary>
        /// <value>
        /// <c>True</c> if a voltage source; otherwise, <c>false</c>.
        /// </value>
        [Scriptable]
        public bool IsVoltageSource => true;

        /// <summary>
        /// Gets or sets a value indicating whether the output is enabled.
        /// </summary>
        /// <value>
        /// <c>True</c> if enabled; otherwise, <c>false</c>.
        /// </value>
        [Scriptable]
        public bool OutputEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    // Every read updates the outputEnabled cache used by RefreshDataChannelValues.
                    // The setter does not touch the cache, so it follows the instrument only after
                    // the next read.
                    outputEnabled = Simulator.OutputEnabled;
                    return outputEnabled;
                }

                string response = Query(":OUTPut:STATe?");
                outputEnabled = response.FromScpi();
                return outputEnabled;
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.OutputEnabled = value;
                    return;
                }

                string enabled = value.ToScpi();
                Write(":OUTPut:STATe " + enabled);
            }
        }

        /// <summary>
        /// Gets or sets the shape used for sweeps.
        /// </summary>
        /// <value>
        /// The shape used for sweeps.
        /// </value>
        /// <exception cref="NotSupportedException">Thrown for any shape other than not applicable.</exception>
        [Scriptable]
        public SourceShape Shape
        {
            get => SourceShape.NotApplicable;
            set
            {
                if (value != SourceShape.NotApplicable)
                {
                    throw new NotSupportedException(NotSupportedMessage);
                }
            }
        }

        /// <summary>
        /// Gets the available shapes used for sweeps.
        /// </summary>
        /// <value>
        /// The available shapes used for sweeps.
        /// </value>
        public List<SourceShape> AvailableSourceShapes =>
            new List<SourceShape>
            {
                SourceShape.NotApplicable
            };

        /// <summary>
        /// Gets or sets the AC mode for the source.
        /// </summary>
        /// <value>
        /// The AC mode for the source.
        /// </value>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public AcValueMode AcValueMode
        {
            get => throw new NotSupportedException();

            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Gets or sets the mode of the source.
        /// </summary>
        /// <value>
        /// The mode of the source.
        /// </value>
        [Scriptable]
        public SourceMode SourceMode
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return LastSourceMode = Simulator.SourceMode;
                }

                string response = Query(":SOURce:FUNCtion:MODE?");
                // The instrument replies with the short forms VOLT or CURR. Any other reply is
                // treated as a failure, not as a default.
                switch (response)
                {
                    case "VOLT":
                        // Reading the mode also refreshes LastSourceMode through its setter, which
                        // raises that property's change notification.
                        return LastSourceMode = SourceMode.Voltage;

                    case "CURR":
                        return LastSourceMode = SourceMode.Current;

                    default:
                        throw new OperationFailedException("Unexpected response from instrument, :SOURce:FUNCtion:MODE?: " + response);
                }
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.SourceMode = value;
                }
                else
                {
                    switch (value)
                    {
                        case SourceMode.Voltage:
                            // Each mode is written together with FIXed, so the source outputs a
                            // single level rather than a sweep or list.
                            Write(":SOURce:FUNCtion:MODE VOLTage;:SOURce:VOLTage:MODE FIXed");
                            break;

                        case SourceMode.Current:
                            Write(":SOURce:FUNCtion:MODE CURRent;:SOURce:CURRent:MODE FIXed");
                            break;

                        default:
                            throw new ArgumentOutOfRangeException(nameof(value), value, null);
                    }
                }

                // Channel values belong to the previous mode's unit, so they are cleared. The
                // clearing and the cache update run in simulation too.
                ClearDataChannelValues();
                LastSourceMode = value;
            }
        }

        /// <summary>
        /// Gets or sets the source mode data channels are using.
        /// </summary>
        /// <value>
        /// The source mode.
        /// </value>
        /// <remarks>
        /// This is used to avoid Command Error 2245 when the source mode is not the one being requested.
        /// </remarks>
        public SourceMode LastSourceMode
        {
            get
            {
                // While the refresh timer is stopped, the mode is read from the instrument, which
                // throws when disconnected. While the timer runs, the cached value is returned so
                // refresh ticks issue no mode query.
                if (!monitorPaneTemplate.RefreshTimer.IsEnabled)
                {
                    // SourceMode's getter already stores the value through LastSourceMode's
                    // setter, not this getter, so there is no recursion.
                    return lastSourceMode = SourceMode;
                }

                return lastSourceMode;
            }

            set
            {
                lastSourceMode = value;
                RaisePropertyChanged(nameof(LastSourceMode));
            }
        }

        /// <summary>
        /// Gets or sets the terminals.
        /// </summary>
        /// <value>
        /// The terminals.
        /// </value>
        [Scriptable]
        public Terminals Terminals
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.Terminals;
                }

                string response = Query(":ROUTe:TERMinals?");
                switch (response)
                {
                    // These are short-form replies; anything else raises OperationFailedException.
                    case "FRON":
                        return Terminals.Front;
                    case "REAR":
                        return Terminals.Rear;
                    default:
                        throw new OperationFailedException("Unexpected response from instrument, :ROUTe:TERMinals?: " + response);
                }
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.Terminals = value;
                    return;
                }

                switch (value)
                {
                    case Terminals.Front:
                        Write(":ROUTe:TERMinals FRONt");
                        break;
                    case Terminals.Rear:
                        Write(":ROUTe:TERMinals REAR");
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(value), value, null);
                }
            }
        }

        /// <summary>
        /// Gets the maximum allowed voltage.
        /// </summary>
        /// <value>
        /// The maximum allowed voltage in volts.
        /// </value>
        [Scriptable]
        public double MaxVoltage => Ke2400Settings.MaxVoltageAmplitudeMagnitude;

        /// <summary>
        /// Gets the maximum allowed current.
        /// </summary>
        /// <value>
        /// The maximum allowed current in amps.
        /// </value>
        [Scriptable]
        public double MaxCurrent => Ke2400Settings.MaxCurrentAmplitudeMagnitude;

        /// <summary>
        /// Gets the minimum allowed frequency.
        /// </summary>
        /// <value>
        /// The minimum allowed frequency in hertz.
        /// </value>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public double MinFrequency => throw new NotSupportedException(NotSupportedMessage);

        /// <summary>
        /// Gets the maximum allowed frequency.
        /// </summary>
        /// <value>
        /// The maximum allowed frequency in hertz.
        /// </value>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public double MaxFrequency => throw new NotSupportedException(NotSupportedMessage);

        /// <summary>
        /// Gets or sets the frequency of the source in hertz.
        /// </summary>
        /// <value>
        /// The frequency of the source in hertz.
        /// </value>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public double Frequency
        {
            get => throw new NotSupportedException(NotSupportedMessage);

            set => throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Gets or sets the phase of the AC signal the instrument generates in degrees.
        /// </summary>
        /// <value>
        /// The phase of the AC signal the instrument generates in degrees.
        /// </value>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public double Phase
        {
            get => throw new NotSupportedException(NotSupportedMessage);

            set => throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Gets or sets the voltage dc offset.
        /// </summary>
        /// <value>
        /// The voltage dc offset.
        /// </value>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public double VoltageDcOffset
        {
            get => throw new NotSupportedException(NotSupportedMessage);

            set => throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Gets or sets the current dc offset.
        /// </summary>
        /// <value>
        /// The current dc offset.
        /// </value>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public double CurrentDcOffset
        {
            get => throw new NotSupportedException(NotSupportedMessage);

            set => throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Gets a value indicating whether the output is currently in compliance.
        /// </summary>
        /// <value>
        /// True if in compliance; otherwise, false.
        /// </value>
        /// <remarks>Not supported on Keithley 2400 instrument.</remarks>
        [Scriptable]
        public bool InCompliance => false;

        /// <summary>
        /// Gets or sets the compliance limit (in the units of the output).
        /// </summary>
        /// <value>
        /// The compliance limit.
        /// </value>
        /// <remarks>Not supported on Keithley 2400 instrument.</remarks>
        [Scriptable]
        public double ComplianceLimit
        {
            // Both values are fixed, and the setter discards whatever is assigned.
            get => 0.0;
            set
            {
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether output should automatically disable on compliance.
        /// </summary>
        /// <value>
        /// <c>True</c> if output should automatically disable on compliance; otherwise, <c>false</c>.
        /// </value>
        /// <remarks>Not supported on Keithley 2400 instrument.</remarks>
        [Scriptable]
        public bool DisableOnCompliance
        {
            get => false;
            set
            {
            }
        }

        /// <summary>
        /// Gets or sets the amplitude when in voltage source mode.
        /// </summary>
        /// <value>
        /// The voltage amplitude.
        /// </value>
        [Scriptable]
        public double VoltageAmplitude
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.VoltageAmplitude;
                }
                return Query<double>(":SOURce:VOLTage?");
            }

            set
            {
                ThrowIfNotConnected();
                // LastSourceMode is normally cached while the timer runs, so this check issues no
                // query. The channel shows the new amplitude only for the sourced quantity. It is
                // updated before the write, so the channel changes even if the write then fails.
                if (LastSourceMode == SourceMode.Voltage)
                {
                    SourceAmplitudeDataChannel.UpdateCurrentValue(value);
                }
                if (IsSimulated)
                {
                    Simulator.VoltageAmplitude = value;
                }
                else
                {
                    // Invariant formatting keeps '.' as the decimal separator on every locale: 0.5
                    // becomes ":SOURce:VOLTage 0.5", never "0,5".
                    Write(FormattableString.Invariant($":SOURce:VOLTage {value}"));
                }
            }
        }

        /// <summary>
        /// Gets or sets the amplitude when in current source mode.
        /// </summary>
        /// <value>
        /// The current amplitude.
        /// </value>
        [Scriptable]
        public double CurrentAmplitude
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.CurrentAmplitude;
                }
                return Query<double>(":SOURce:CURRent?");
            }

            set
            {
                ThrowIfNotConnected();
                if (LastSourceMode == SourceMode.Current)
                {
                    SourceAmplitudeDataChannel.UpdateCurrentValue(value);
                }
                if (IsSimulated)
                {
                    Simulator.CurrentAmplitude = value;
                }
                else
                {
                    // This uses the same invariant formatting as the voltage amplitude.
                    Write(FormattableString.Invariant($":SOURce:CURRent {value}"));
                }
            }
        }

        /// <summary>
        /// Gets or sets the measurement mode.
        /// </summary>
        /// <value>
        /// The measurement mode.
        /// </value>
        /// <returns>The measurement mode.</returns>
        [Scriptable]
        public MeasureMode MeasureMode
        {
            get => MeasureMode.Standard;
            set
            {
                if (value != MeasureMode.Standard)
                {
                    throw new NotSupportedException(NotSupportedMessage);
                }
            }
        }

        /// <summary>
        /// Gets the range applied to the measurement capabilities of the instrument.
        /// </summary>
        /// <value>
        /// The range value.
        /// </value>
        [Scriptable]
        public double Range
        {
            get
            {
                // MeasureFunction is read live on every call here. Functions other than voltage
                // and current throw ArgumentOutOfRangeException.
                switch (MeasureFunction)
                {
                    case MeasureFunction.Voltage:
                        return MeasureVoltageRange;
                    case MeasureFunction.Current:
                        return MeasureCurrentRange;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            set
            {
                switch (MeasureFunction)
                {
                    case MeasureFunction.Voltage:
                        MeasureVoltageRange = value;
                        break;
                    case MeasureFunction.Current:
                        MeasureCurrentRange = value;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                RaisePropertyChanged(nameof(Range));
            }
        }

        /// <summary>
        /// Gets or sets the measurement auto range.
        /// </summary>
        /// <value>
        /// The auto range, true if enabled; false otherwise.
        /// </value>
        [Scriptable]
        public bool MeasureAutoRangeEnabled
        {
            get
            {
                switch (MeasureFunction)
                {
                    case MeasureFunction.Voltage:
                        return MeasureVoltageAutoRangeEnabled;
                    case MeasureFunction.Current:
                        return MeasureCurrentAutoRangeEnabled;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            set
            {
                switch (MeasureFunction)
                {
                    case MeasureFunction.Voltage:
                        MeasureVoltageAutoRangeEnabled = value;
                        break;
                    case MeasureFunction.Current:
                        MeasureCurrentAutoRangeEnabled = value;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                RaisePropertyChanged(nameof(MeasureAutoRangeEnabled));
            }
        }

        /// <summary>
        /// Gets or sets the measurement current auto range. If enabled, the instrument selects the appropriate measurement range.
        /// </summary>
        /// <value>
        /// The measurement auto range, true if enabled; false otherwise.
        /// </value>
        [Scriptable]
        public bool MeasureCurrentAutoRangeEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.MeasureCurrentAutoRangeEnabled;
                }

                return Query(":SENSe:CURRent:RANGe:AUTO?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.MeasureCurrentAutoRangeEnabled = value;
                }
                else
                {
                    string enabled = value.ToScpi();
                    Write(":SENSe:CURRent:RANGe:AUTO " + enabled);
                }

                RaisePropertyChanged(nameof(MeasureCurrentAutoRangeEnabled));
                RaisePropertyChanged(nameof(MeasureAutoRangeEnabled));
            }
        }

        /// <summary>
        /// Gets or sets the measurement current range in amps.
        /// </summary>
        /// <value>
        /// The measurement current range as a <see cref="double"/>.
        /// </value>
        [Scriptable]
        public double MeasureCurrentRange
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.MeasureCurrentRange;
                }

                return Query<double>(":SENSe:CURRent:RANGe?");
            }

            set
            {
                ThrowIfNotConnected();

                // Unlike the source range setters, this checks the live MeasureFunction, which
                // costs one instrument query per call when not simulated.
                if (MeasureFunction == MeasureFunction.Current)
                {
                    MeasurementRangeDataChannel.UpdateCurrentValue(value);
                }

                if (IsSimulated)
                {
                    Simulator.MeasureCurrentRange = value;
                }
                else
                {
                    Write(FormattableString.Invariant($":SENSe:CURRent:RANGe {value}"));
                }

                RaisePropertyChanged(nameof(MeasureCurrentRange));
                RaisePropertyChanged(nameof(Range));
            }
        }

        /// <summary>
        /// Gets or sets the measurement voltage auto range. If enabled, the instrument selects the appropriate measurement range.
        /// </summary>
        /// <value>
        /// The measurement auto range, true if enabled; false otherwise.
        /// </value>
        [Scriptable]
        public bool MeasureVoltageAutoRangeEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.MeasureVoltageAutoRangeEnabled;
                }

                return Query(":SENSe:VOLTage:RANGe:AUTO?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.MeasureVoltageAutoRangeEnabled = value;
                }
                else
                {
                    string enabled = value.ToScpi();
                    Write(":SENSe:VOLTage:RANGe:AUTO " + enabled);
                }

                RaisePropertyChanged(nameof(MeasureVoltageAutoRangeEnabled));
                RaisePropertyChanged(nameof(MeasureAutoRangeEnabled));
            }
        }

        /// <summary>
        /// Gets or sets the measurement voltage range in volts.
        /// </summary>
        /// <value>
        /// The measurement voltage range as a <see cref="double"/>.
        /// </value>
        [Scriptable]
        public double MeasureVoltageRange
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.MeasureVoltageRange;
                }

                return Query<double>(":SENSe:VOLTage:RANGe?");
            }

            set
            {
                ThrowIfNotConnected();

                if (MeasureFunction == MeasureFunction.Voltage)
                {
                    MeasurementRangeDataChannel.UpdateCurrentValue(value);
                }

                if (IsSimulated)
                {
                    Simulator.MeasureVoltageRange = value;
                }
                else
                {
                    Write(FormattableString.Invariant($":SENSe:VOLTage:RANGe {value}"));
                }

                RaisePropertyChanged(nameof(MeasureVoltageRange));
                RaisePropertyChanged(nameof(Range));
            }
        }

        /// <summary>
        /// Gets or sets the source range.
        /// </summary>
        /// <value>
        /// The source range value.  value ranges from the source minimum to the maximum level (210 V or 1.05 A).
        /// </value>
        [Scriptable]
        public double SourceRange
        {
            get
            {
                // The dispatch uses the cached LastSourceMode, so during refreshes it costs no
                // mode query.
                switch (LastSourceMode)
                {
                    case SourceMode.Voltage:
                        return SourceVoltageRange;
                    case SourceMode.Current:
                        return SourceCurrentRange;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            set
            {
                switch (LastSourceMode)
                {
                    case SourceMode.Voltage:
                        SourceVoltageRange = value;
                        break;
                    case SourceMode.Current:
                        SourceCurrentRange = value;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // SourceRangeDataChannelName equals "SourceRange", so this notification also
                // reaches bindings on the SourceRange property itself.
                RaisePropertyChanged(SourceRangeDataChannelName);
            }
        }

        /// <summary>
        /// Gets or sets the source auto range.
        /// </summary>
        /// <value>
        /// The auto range, true if enabled; false otherwise.
        /// </value>
        [Scriptable]
        public bool SourceAutoRangeEnabled
        {
            get
            {
                switch (LastSourceMode)
                {
                    case SourceMode.Voltage:
                        return SourceVoltageAutoRangeEnabled;
                    case SourceMode.Current:
                        return SourceCurrentAutoRangeEnabled;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            set
            {
                switch (LastSourceMode)
                {
                    case SourceMode.Voltage:
                        SourceVoltageAutoRangeEnabled = value;
                        break;
                    case SourceMode.Current:
                        SourceCurrentAutoRangeEnabled = value;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                RaisePropertyChanged(nameof(SourceAutoRangeEnabled));
            }
        }

        /// <summary>
        /// Gets or sets the source current auto range. When enabled, the instrument selects the appropriate measurement range
        /// </summary>
        /// <value>
        /// The measurement auto range, true if enabled; false otherwise.
        /// </value>
        [Scriptable]
        public bool SourceCurrentAutoRangeEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.SourceCurrentAutoRangeEnabled;
                }

                return Query(":SOURce:CURRent:RANGe:AUTO?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.SourceCurrentAutoRangeEnabled = value;
                }
                else
                {
                    string enabled = value.ToScpi();
                    Write(":SOURce:CURRent:RANGe:AUTO " + enabled);
                }

                RaisePropertyChanged(nameof(SourceCurrentAutoRangeEnabled));
                RaisePropertyChanged(nameof(SourceAutoRangeEnabled));
            }
        }

        /// <summary>
        /// Gets or sets the source current range.
        /// </summary>
        /// <value>
        /// The source range value.  value ranges from the source minimum to the max level (1.05 A).
        /// </value>
        [Scriptable]
        public double SourceCurrentRange
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.SourceCurrentRange;
                }

                return Query<double>(":SOURce:CURRent:RANGe?");
            }

            set
            {
                ThrowIfNotConnected();

                if (LastSourceMode == SourceMode.Current)
                {
                    SourceRangeDataChannel.UpdateCurrentValue(value);
                }

                if (IsSimulated)
                {
                    Simulator.SourceCurrentRange = value;
                }
                else
                {
                    Write(FormattableString.Invariant($":SOURce:CURRent:RANGe {value}"));
                }

                RaisePropertyChanged(nameof(SourceCurrentRange));
                RaisePropertyChanged(SourceRangeDataChannelName);
            }
        }

        /// <summary>
        /// Gets or sets the source voltage auto range. If enabled, the instrument selects the appropriate measurement range.
        /// </summary>
        /// <value>
        /// The source auto range, true if enabled; false otherwise.
        /// </value>
        [Scriptable]
        public bool SourceVoltageAutoRangeEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.SourceVoltageAutoRangeEnabled;
                }

                return Query(":SOURce:VOLTage:RANGe:AUTO?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.SourceVoltageAutoRangeEnabled = value;
                }
                else
                {
                    string enabled = value.ToScpi();
                    Write(":SOURce:VOLTage:RANGe:AUTO " + enabled);
                }

                RaisePropertyChanged(nameof(SourceVoltageAutoRangeEnabled));
                RaisePropertyChanged(nameof(SourceAutoRangeEnabled));
            }
        }

        /// <summary>
        /// Gets or sets the source voltage range.
        /// </summary>
        /// <value>
        /// The source voltage range value.  Range ranges from the source minimum to the max level (210 V).
        /// </value>
        [Scriptable]
        public double SourceVoltageRange
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.SourceVoltageRange;
                }

                return Query<double>(":SOURce:VOLTage:RANGe?");
            }

            set
            {
                ThrowIfNotConnected();

                if (LastSourceMode == SourceMode.Voltage)
                {
                    SourceRangeDataChannel.UpdateCurrentValue(value);
                }

                if (IsSimulated)
                {
                    Simulator.SourceVoltageRange = value;
                }
                else
                {
                    Write(FormattableString.Invariant($":SOURce:VOLTage:RANGe {value}"));
                }

                RaisePropertyChanged(nameof(SourceVoltageRange));
                RaisePropertyChanged(SourceRangeDataChannelName);
            }
        }

        /// <summary>
        /// Gets or sets the compliance current limit in amps.
        /// </summary>
        /// <value>
        /// The compliance current limit as a <see cref="double"/>.  Use 1 uA to 1.05 A.
        /// </value>
        [Scriptable]
        public double ComplianceCurrent
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.ComplianceCurrent;
                }

                return Query<double>(":SENSe:CURRent:PROTection?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.ComplianceCurrent = value;
                }
                else
                {
                    Write(FormattableString.Invariant($":SENSe:CURRent:PROTection {value}"));
                }
            }
        }

        /// <summary>
        /// Gets or sets the compliance voltage limit in volts.
        /// </summary>
        /// <value>
        /// The compliance voltage limit as a <see cref="double"/>.  Use 1 uV to 210 V.
        /// </value>
        [Scriptable]
        public double ComplianceVoltage
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.ComplianceVoltage;
                }

                return Query<double>(":SENSe:VOLTage:PROTection?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.ComplianceVoltage = value;
                }
                else
                {
                    Write(FormattableString.Invariant($":SENSe:VOLTage:PROTection {value}"));
                }
            }
        }

        /// <summary>
        /// Gets or sets the source voltage limit in volts.
        /// </summary>
        /// <value>
        /// The source voltage limit as a <see cref="double"/>.  Use 1 uV to 210 V.
        /// </value>
        [Scriptable]
        public double VoltageProtectionLimit
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.VoltageProtectionLimit;
                }

                return Query<double>(":SOURce:VOLTage:PROTection?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.VoltageProtectionLimit = value;
                }
                else
                {
                    Write(FormattableString.Invariant($":SOURce:VOLTage:PROTection {value}"));
                }
            }
        }

        /// <summary>
        /// Gets or sets the resolution to use for the measure operation.
        /// </summary>
        /// <value>
        /// The resolution.
        /// </value>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public double Resolution
        {
            get => throw new NotSupportedException(NotSupportedMessage);

            set => throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Gets or sets the max AC frequency.
        /// </summary>
        /// <value>
        /// The max AC frequency.
        /// </value>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public double AcFrequencyMax
        {
            get => throw new NotSupportedException(NotSupportedMessage);

            set => throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Gets or sets the min AC frequency.
        /// </summary>
        /// <value>
        /// The min AC frequency.
        /// </value>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public double AcFrequencyMin
        {
            get => throw new NotSupportedException(NotSupportedMessage);

            set => throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Gets or sets the frequency voltage range.
        /// </summary>
        /// <value>
        /// The frequency voltage range.
        /// </value>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public double FrequencyVoltageRange
        {
            get => throw new NotSupportedException(NotSupportedMessage);

            set => throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Gets or sets the aperture time.
        /// </summary>
        /// <value>
        /// The aperture time.
        /// </value>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public double ApertureTime
        {
            get => throw new NotSupportedException(NotSupportedMessage);

            set => throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Gets a value indicating whether this source supports current measurements.
        /// </summary>
        /// <value>
        /// <c>True</c> if supports current measurements; otherwise, <c>false</c>.
        /// </value>
        [Scriptable]
        public bool SupportsCurrentMeasurements => true;

        /// <summary>
        /// Gets a value indicating whether this source supports voltage measurements.
        /// </summary>
        /// <value>
        /// <c>True</c> if supports voltage measurements; otherwise, <c>false</c>.
        /// </value>
        [Scriptable]
        public bool SupportsVoltageMeasurements => true;

        /// <summary>
        /// Gets a value indicating whether this source supports resistance measurements.
        /// </summary>
        /// <value>
        /// <c>True</c> if supports resistance measurements; otherwise, <c>false</c>.
        /// </value>
        [Scriptable]
        public bool SupportsResistanceMeasurements => false;

        /// <summary>
        /// Gets or sets the measure function.
        /// </summary>
        /// <value>
        /// The measure function.
        /// </value>
        [Scriptable]
        public MeasureFunction MeasureFunction
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return LastMeasureFunction = Simulator.MeasureFunction;
                }

                // ParseMeasurementFunctions always lists VOLT before CURR before RES, so with
                // several functions on, voltage wins whatever order the reply uses. An empty list
                // makes First throw InvalidOperationException, and RES alone ends in
                // OperationFailedException.
                string response = GetEnabledFunctions().First();
                switch (response)
                {
                    case "VOLT":
                        return LastMeasureFunction = MeasureFunction.Voltage;

                    case "CURR":
                        return LastMeasureFunction = MeasureFunction.Current;

                    default:
                        throw new OperationFailedException("Unexpected response from instrument, :SENSe:FUNCtion?: " + response);
                }
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    // In simulation the setter returns here, before the channels are cleared and
                    // before LastMeasureFunction is updated.
                    Simulator.MeasureFunction = value;
                    return;
                }

                switch (value)
                {
                    case MeasureFunction.Voltage:
                        // Concurrent measurement is switched off and the reading format is
                        // narrowed to the one function. This lets a read return a single value
                        // that parses as a double.
                        Write(":SENSe:FUNCtion:CONCurrent OFF;:SENSe:FUNCtion:ON \"VOLTage\";:FORMat:ELEMents VOLTage");
                        break;

                    case MeasureFunction.Current:
                        Write(":SENSe:FUNCtion:CONCurrent OFF;:SENSe:FUNCtion:ON \"CURRent\";:FORMat:ELEMents CURRent");
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(value), value, null);
                }

                // Old readings are in the previous function's unit, so the channels are cleared.
                ClearDataChannelValues();
                LastMeasureFunction = value;
            }
        }

        /// <summary>
        /// Gets or sets the measure mode data channels are using.
        /// </summary>
        /// <value>
        /// The measure mode.
        /// </value>
        /// <remarks>
        /// This is used to avoid Command Error 2245 when the source mode is not the one being requested.
        /// </remarks>
        public MeasureFunction LastMeasureFunction
        {
            get
            {
                // This follows the same rule as LastSourceMode: it queries live while the timer is
                // stopped and returns the cache while the timer runs.
                if (!monitorPaneTemplate.RefreshTimer.IsEnabled)
                {
                    return lastMeasureFunction = MeasureFunction;
                }

                return lastMeasureFunction;
            }

            set
            {
                lastMeasureFunction = value;
                RaisePropertyChanged(nameof(LastMeasureFunction));
            }
        }

        /// <summary>
        /// Gets or sets the settle timeout.
        /// </summary>
        /// <value>
        /// The settle timeout.
        /// </value>
        [Scriptable]
        public double SettleTimeout { get; set; }

        /// <summary>
        /// Gets a value indicating whether the instrument is in the process of settling to a measurement.
        /// </summary>
        /// <value>
        /// <c>True</c> if the instrument is settling to a measurement; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public bool IsSettling => throw new NotSupportedException(NotSupportedMessage);

        /// <summary>
        /// Gets a value indicating whether the measured value produced an overload error.
        /// </summary>
        /// <value>
        /// <c>True</c> if the measured value produced an overload error; otherwise, <c>false</c>.
        /// </value>
        [Scriptable]
        public bool Overload
        {
            get
            {
                if (IsSimulated)
                {
                    return false;
                }

                // The live condition register is read. ReadingOverflow is bit 7, value 128.
                return (MeasurementStatus & MeasurementStatusRegisterFlags.ReadingOverflow) != 0;
            }
        }

        #endregion

        #region Data Channels

        /// <summary>
        /// Gets the source amplitude data channel.
        /// </summary>
        /// <value>
        /// The source amplitude data channel.
        /// </value>
        public MCSPlatformCommon.DataFeed.DataChannel SourceAmplitudeDataChannel { get; private set; }

        /// <summary>
        /// Gets the measurement data channel.
        /// </summary>
        /// <value>
        /// The measurement data channel.
        /// </value>
        public MCSPlatformCommon.DataFeed.DataChannel MeasurementDataChannel { get; private set; }

        /// <summary>
        /// Gets the measurement range channel.
        /// </summary>
        /// <value>
        /// The measurement range channel.
        /// </value>
        public MCSPlatformCommon.DataFeed.DataChannel MeasurementRangeDataChannel { get; private set; }

        /// <summary>
        /// Gets the source range channel.
        /// </summary>
        /// <value>
        /// The source range channel.
        /// </value>
        public MCSPlatformCommon.DataFeed.DataChannel SourceRangeDataChannel { get; private set; }

        #endregion

        #endregion

        #region ISource Members

        /// <summary>
        /// Forces output to a specified level and sets the instrument to current source mode.
        /// </summary>
        /// <param name="currentInAmps">The current to force in amps.</param>
        [Scriptable]
        public void Current(double currentInAmps)
        {
            // The output is switched off before the mode and level change and back on afterwards,
            // so the new level is never applied while the output is live in the old mode. If any
            // step throws, the output stays off.
            OutputEnabled = false;
            SourceMode = SourceMode.Current;
            CurrentAmplitude = currentInAmps;
            OutputEnabled = true;
        }

        /// <summary>
        /// Forces output to a specified level.
        /// </summary>
        /// <param name="currentInAmps">The current to force in amps.</param>
        /// <param name="frequencyInHz">The AC frequency to force in hertz.</param>
        /// <param name="dcOffsetInAmps">The current offset.</param>
        /// <param name="phaseInDegrees">The phase offset.</param>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public void Current(double currentInAmps, double frequencyInHz, double dcOffsetInAmps, double phaseInDegrees)
        {
            throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Forces output to a specified level and sets the instrument to voltage source mode.
        /// </summary>
        /// <param name="voltageInVolts">The voltage to force in volts.</param>
        [Scriptable]
        public void Voltage(double voltageInVolts)
        {
            // This uses the same off, configure, on order as Current.
            OutputEnabled = false;
            SourceMode = SourceMode.Voltage;
            VoltageAmplitude = voltageInVolts;
            OutputEnabled = true;
        }

        /// <summary>
        /// Forces output to a specified level.
        /// </summary>
        /// <param name="voltageInVolts">The voltage to force in volts.</param>
        /// <param name="frequencyInHz">The AC frequency to force in hertz.</param>
        /// <param name="dcOffsetInVolts">The voltage offset.</param>
        /// <param name="phaseInDegrees">The phase offset.</param>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public void Voltage(double voltageInVolts, double frequencyInHz, double dcOffsetInVolts, double phaseInDegrees)
        {
            throw new NotSupportedException(NotSupportedMessage);
        }

        #endregion

        #region IMeter Members

        /// <summary>
        /// Configures the instrument for making measurements.
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <param name="range">The range.</param>
        /// <param name="resolution">The resolution.</param>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public void Configure(MeasureMode mode, double range, double resolution)
        {
            throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Configures the bandwidth of the AC source.
        /// </summary>
        /// <param name="minFreq">The minimum frequency.</param>
        /// <param name="maxFreq">The maximum frequency.</param>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public void AcConfigureBandwidth(double minFreq, double maxFreq)
        {
            throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Initiate a measurement.
        /// </summary>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        [Scriptable]
        public void Initiate()
        {
            throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Fetches the most recent measure result.  Does not trigger a measurement if one is not currently running.
        /// </summary>
        /// <returns>The most recent measure value.</returns>
        /// <remarks>The instrument must be connected and the output must be enabled to perform a fetch.</remarks>
        [Scriptable]
        public double Fetch(double timeoutInMs)
        {
            ThrowIfNotConnected();
            // The check queries the instrument and refreshes the outputEnabled cache as a side
            // effect.
            ThrowIfOutputNotEnabled();

            return DoFetch(timeoutInMs);
        }

        /// <summary>
        /// Takes a measurement.
        /// </summary>
        /// <returns>The measurement.</returns>
        /// <remarks>The instrument must be connected and the output must be enabled to perform a read.</remarks>
        [Scriptable]
        public double Read(double timeoutInMs)
        {
            ThrowIfNotConnected();
            ThrowIfOutputNotEnabled();

            try
            {
                // timeoutInMs reaches only the simulator; the instrument query never receives it.
                // Unlike :FETCh?, :READ? triggers a new measurement.
                return IsSimulated ? Simulator.Read(timeoutInMs) : Query<double>(":READ?");
            }
            catch (FormatException e)
            {
                Log(ReadErrorMessage, Category.Exception);
                // Parse failures are logged, then rethrown as OperationFailedException with the
                // original exception as the inner one.
                throw new OperationFailedException(ReadErrorMessage, e);
            }
        }

        #endregion

        #region CancellationTokenSource

        /// <summary>
        /// Gets the cancellation token source.
        /// </summary>
        /// <value>
        /// The cancellation token source.
        /// </value>
        protected CancellationTokenSource CancellationTokenSource { get; }

        #endregion

        /// <summary>
        /// Gets the data channels data feed engine.
        /// </summary>
        /// <value>
        /// The data channels data feed engine.
        /// </value>
        protected MCSPlatformCommon.DataFeed.IDataFeedEngine DataFeedEngine { get; }

        #region Methods

        /// <summary>
        /// Cancels the operation.
        /// </summary>
        [Scriptable]
        public void Abort()
        {
            CancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Cancels any long running processes.
        /// </summary>
        public override void CancelLongRunningProcesses()
        {
            CancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Gets the default settings for the device.
        /// </summary>
        /// <returns>The device settings.</returns>
        public override DeviceSettings GetDefaultSettings()
        {
            // Each call returns a new settings object from the factory.
            return settingsFactory();
        }

        /// <summary>
        /// Initializes the instrument driver for operation.  Should be called after all settings are set so the instrument is
        /// configured properly.
        /// </summary>
        public override void Initialize()
        {
            // Nothing to do.
        }

        /// <summary>
        /// Adds the instrument's view to the monitor pane.
        /// </summary>
        /// <param name="templateService">The UI service to create the template from.</param>
        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            // This must run before Connected is set to true, because the refresh timer and the
            // Last* caches are reached through monitorPaneTemplate.
            string templateId = templateService.AddTemplate(this);
            monitorPaneTemplate = templateService.GetTemplate(templateId);

            // Channels are created before the monitor view model, so the view model receives a
            // driver whose channels already exist. Calling this method twice throws, because
            // DataChannels.Add rejects duplicate channel names.
            InstantiateDataChannels();

            Ke2400DriverMonitor ke2400DriverMonitor = new Ke2400DriverMonitor(new Ke2400DriverMonitorViewModel(this, monitorPaneTemplate, userPreferences));

            monitorPaneTemplate.Header = "Keithley 2400 SourceMeter (\"" + Name + "\")";
            monitorPaneTemplate.EmbeddedView = ke2400DriverMonitor;
            monitorPaneTemplate.ValueVisible = true;
            monitorPaneTemplate.StatusVisible = true;
            monitorPaneTemplate.ConnectionSwitchEnabled = true;
            // The timer period and the channel refresh interval share DataChannelRefreshInterval
            // (2000 ms). Only the Connected setter starts and stops the timer.
            monitorPaneTemplate.RefreshTimer.Interval = TimeSpan.FromMilliseconds(DataChannelRefreshInterval);
            monitorPaneTemplate.RefreshTimer.Tick += DataChannelTimer_Tick;
        }

        /// <summary>
        /// Adds the the instrument driver to the utilities page.
        /// </summary>
        /// <param name="templateService">The UI service to create the template from.</param>
        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
            // No additional utilities needed for this instrument.
        }

        /// <summary>
        /// Applys the settings.
        /// </summary>
        /// <remarks>Some settings have dependencies and must be applied in the proper order.</remarks>
        protected void ApplySettings()
        {
            // Order matters here. Terminals, source mode and measure function come first because
            // the range setters below dispatch on them. Ranges are written before amplitudes, and
            // the output comes last so it turns on only after every level is configured.
            if (Ke2400Settings.ApplyTerminals)
            {
                Terminals = Ke2400Settings.Terminals;
            }

            if (Ke2400Settings.ApplySourceMode)
            {
                SourceMode = Ke2400Settings.SourceMode;
            }

            if (Ke2400Settings.ApplyMeasureFunction)
            {
                MeasureFunction = Ke2400Settings.MeasureFunction;
            }
            else
            {
                // Even when the measure function is not applied, the instrument is moved out of
                // concurrent or resistance mode. This ensures channels and reads see a single
                // voltage or current function.
                ConfigureConcurrentState();
            }

            // Compliance is written only for the quantity not being sourced: current when sourcing
            // voltage, voltage when sourcing current. The test uses the mode from the settings,
            // even when ApplySourceMode is off.
            if (Ke2400Settings.ApplyComplianceCurrent && Ke2400Settings.SourceMode == SourceMode.Voltage)
            {
                ComplianceCurrent = Ke2400Settings.ComplianceCurrent;
            }

            if (Ke2400Settings.ApplyComplianceVoltage && Ke2400Settings.SourceMode == SourceMode.Current)
            {
                ComplianceVoltage = Ke2400Settings.ComplianceVoltage;
            }

            if (Ke2400Settings.ApplyMeasureCurrentRange)
            {
                // Auto range is only ever switched on here. When the settings have it off, auto
                // range is not written as false; a fixed range is written instead.
                if (Ke2400Settings.MeasureCurrentAutoRangeEnabled)
                {
                    MeasureCurrentAutoRangeEnabled = true;
                }
                else
                {
                    // The fixed measure-current range is skipped while the instrument sources
                    // current. This reads the live source mode, not the settings.
                    if (SourceMode != SourceMode.Current)
                    {
                        MeasureCurrentRange = Ke2400Settings.MeasureCurrentRange;
                    }
                }
            }

            if (Ke2400Settings.ApplySourceCurrentRange)
            {
                if (Ke2400Settings.SourceCurrentAutoRangeEnabled)
                {
                    SourceCurrentAutoRangeEnabled = true;
                }
                else
                {
                    SourceCurrentRange = Ke2400Settings.SourceCurrentRange;
                }
            }

            // Both amplitudes are written whenever enabled, whatever the source mode. The setter
            // updates the amplitude channel only for the mode in use.
            if (Ke2400Settings.ApplyCurrentAmplitude)
            {
                CurrentAmplitude = Ke2400Settings.CurrentAmplitude;
            }

            if (Ke2400Settings.ApplyMeasureVoltageRange)
            {
                if (Ke2400Settings.MeasureVoltageAutoRangeEnabled)
                {
                    MeasureVoltageAutoRangeEnabled = true;
                }
                else
                {
                    // This mirrors the current case: the fixed range is skipped while the
                    // instrument sources voltage.
                    if (SourceMode != SourceMode.Voltage)
                    {
                        MeasureVoltageRange = Ke2400Settings.MeasureVoltageRange;
                    }
                }
            }

            if (Ke2400Settings.ApplySourceVoltageRange)
            {
                if (Ke2400Settings.SourceVoltageAutoRangeEnabled)
                {
                    SourceVoltageAutoRangeEnabled = true;
                }
                else
                {
                    SourceVoltageRange = Ke2400Settings.SourceVoltageRange;
                }
            }

            if (Ke2400Settings.ApplyVoltageAmplitude)
            {
                VoltageAmplitude = Ke2400Settings.VoltageAmplitude;
            }

            if (Ke2400Settings.ApplyVoltageProtectionLimit)
            {
                VoltageProtectionLimit = Ke2400Settings.VoltageProtectionLimit;
            }

            if (Ke2400Settings.ApplyOutputEnabled)
            {
                OutputEnabled = Ke2400Settings.OutputEnabled;
            }
        }

        /// <summary>
        /// Raises the <see cref="DisconnectionComplete"/> event.
        /// </summary>
        protected void OnDisconnectionComplete()
        {
            DisconnectionComplete?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Refreshes the data channel values.
        /// </summary>
        protected void RefreshDataChannelValues()
        {
            // This runs on every timer tick. It returns quietly when disconnected or when no
            // channel dictionary exists.
            if (!Connected)
            {
                return;
            }

            if (DataChannels == null)
            {
                return;
            }

            // Source values dispatch on the cached LastSourceMode. The measure function below is
            // read live, twice per tick: once for the switch and once for the data type.
            switch (LastSourceMode)
            {
                case SourceMode.Voltage:
                    SourceAmplitudeDataChannel.UpdateCurrentValue(VoltageAmplitude, LastSourceMode.ToDataType());
                    SourceRangeDataChannel.UpdateCurrentValue(SourceVoltageRange, LastSourceMode.ToDataType());
                    break;
                case SourceMode.Current:
                    SourceAmplitudeDataChannel.UpdateCurrentValue(CurrentAmplitude, LastSourceMode.ToDataType());
                    SourceRangeDataChannel.UpdateCurrentValue(SourceCurrentRange, LastSourceMode.ToDataType());
                    break;
                default:
                    // Unknown modes throw, and DataChannelTimer_Tick reports the exception to the
                    // pane.
                    throw new ArgumentOutOfRangeException();
            }

            switch (MeasureFunction)
            {
                case MeasureFunction.Voltage:
                    MeasurementRangeDataChannel.UpdateCurrentValue(MeasureVoltageRange, MeasureFunction.ToDataType());
                    break;
                case MeasureFunction.Current:
                    MeasurementRangeDataChannel.UpdateCurrentValue(MeasureCurrentRange, MeasureFunction.ToDataType());
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // A reading is fetched only when the cached output state says enabled. It uses
            // :FETCh?, so the refresh never triggers a measurement itself. The timeout of 0
            // matters only in simulation.
            if (outputEnabled)
            {
                MeasurementDataChannel.UpdateCurrentValue(DoFetch(0), MeasureFunction.ToDataType());
            }
        }

        /// <summary>
        /// Refreshes the property values.
        /// </summary>
        protected void RefreshPropertyValues()
        {
            if (!Connected)
            {
                return;
            }

            // Raising these makes bound views re-read the properties, and each read queries the
            // instrument.
            RaisePropertyChanged(nameof(OutputEnabled));
            RaisePropertyChanged(nameof(Terminals));
            RaisePropertyChanged(nameof(MeasureAutoRangeEnabled));
            RaisePropertyChanged(nameof(SourceAutoRangeEnabled));
            RaisePropertyChanged(nameof(SourceMode));
            RaisePropertyChanged(nameof(MeasureFunction));
        }

        private double DoFetch(double timeoutInMs)
        {
            try
            {
                return IsSimulated ? Simulator.Read(timeoutInMs) : Query<double>(":FETCh?");
            }
            catch (FormatException e)
            {
                Log(ReadErrorMessage, Category.Exception);
                throw new OperationFailedException(ReadErrorMessage, e);
            }
        }

        private void InstantiateDataChannels()
        {
            SourceAmplitudeDataChannel = new MCSPlatformCommon.DataFeed.DataChannel(Name, SourceAmplitudeDataChannelName, "Source amplitude", DataType.Double, DataChannelRefreshInterval);
            DataChannels.Add(SourceAmplitudeDataChannel.ChannelName, SourceAmplitudeDataChannel);

            MeasurementDataChannel = new MCSPlatformCommon.DataFeed.DataChannel(Name, MeasurementDataChannelName, MeasurementDataChannelName, DataType.Double, DataChannelRefreshInterval) { IsDefault = true };
            DataChannels.Add(MeasurementDataChannel.ChannelName, MeasurementDataChannel);

            MeasurementRangeDataChannel = new MCSPlatformCommon.DataFeed.DataChannel(Name, MeasurementRangeDataChannelName, "Measurement range", DataType.Double, DataChannelRefreshInterval);
            DataChannels.Add(MeasurementRangeDataChannel.ChannelName, MeasurementRangeDataChannel);

            SourceRangeDataChannel = new MCSPlatformCommon.DataFeed.DataChannel(Name, SourceRangeDataChannelName, "Source range", DataType.Double, DataChannelRefreshInterval);
            DataChannels.Add(SourceRangeDataChannel.ChannelName, SourceRangeDataChannel);

            // All four channels go to the data feed engine together, once they are in
            // DataChannels.
            DataFeedEngine.AddRange(DataChannels.Values);
        }

        private void DisconnectCallback()
        {
            // The wait lasts up to 2000 ms for a running refresh tick to finish. Its result is
            // ignored, so DisconnectionComplete is raised even if the tick is still running.
            refreshResetEvent.Wait(DataChannelRefreshInterval);
            OnDisconnectionComplete();
        }

        private void Log(string message, Category category)
        {
            // Messages are prefixed with the driver and instance name, with two spaces before the
            // text, e.g. "KI2400 (<Name>):  Connected".
            logger.Log(
                $"{DriverName} ({Name}):  {message}",
                category,
                Priority.None);
        }

        private void StartDataChannelUpdates()
        {
            monitorPaneTemplate.RefreshTimer.Start();
        }

        private void StopDataChannelUpdates()
        {
            monitorPaneTemplate.RefreshTimer.Stop();
        }

        private void ConfigureConcurrentState()
        {
            // Simulation has no concurrent or resistance state to correct.
            if (IsSimulated)
            {
                return;
            }

            // With concurrent measurements on, a read returns several values, so voltage alone is
            // selected.
            if (IsConfiguredForConcurrentMeasurements())
            {
                MeasureFunction = MeasureFunction.Voltage;
                return;
            }

            // Resistance is not a supported function here, so it is replaced with voltage. A reply
            // naming no known function makes First throw InvalidOperationException.
            if (GetEnabledFunctions().First() == "RES")
            {
                MeasureFunction = MeasureFunction.Voltage;
            }
        }

        private bool IsConfiguredForConcurrentMeasurements()
        {
            return Query(":SENSe:FUNCtion:CONCurrent?").FromScpi();
        }

        private IEnumerable<string> GetEnabledFunctions()
        {
            string response = Query(":SENSe:FUNCtion?");
            return ParseMeasurementFunctions(response);
        }

        private IEnumerable<string> ParseMeasurementFunctions(string response)
        {
            List<string> functions = new List<string>();

            // The matches are case-sensitive substring tests. The list order is fixed as VOLT,
            // CURR, RES, whatever order the reply uses.
            if (response.Contains("VOLT"))
            {
                functions.Add("VOLT");
            }

            if (response.Contains("CURR"))
            {
                functions.Add("CURR");
            }

            if (response.Contains("RES"))
            {
                functions.Add("RES");
            }

            return functions;
        }

        private void ThrowIfOutputNotEnabled()
        {
            // This queries the instrument every time and refreshes the outputEnabled cache as a
            // side effect.
            if (!OutputEnabled)
            {
                throw new InvalidOperationException("Output must be enabled to perform measurement operations.");
            }
        }

        private void DataChannelTimer_Tick(object sender, EventArgs e)
        {
            // This guards against overlapping ticks. If the previous refresh still holds the event
            // reset, this tick is skipped rather than queued.
            if (!refreshResetEvent.IsSet)
            {
                return;
            }

            // Resetting the event marks a refresh in progress for DisconnectCallback to wait on.
            refreshResetEvent.Reset();
            try
            {
                if (!Connected)
                {
                    return;
                }

                RefreshPropertyValues();
                RefreshDataChannelValues();
            }
            catch (Exception exception)
            {
                // Exceptions stay inside the timer handler and are shown on the pane. Refreshing
                // resumes on the next tick.
                monitorPaneTemplate.ReportMonitorPaneOperationException(exception, "KI2400 error updating data channels");
            }
            finally
            {
                // The event is set in finally so a failed refresh never blocks later ticks or
                // makes a disconnect wait the full interval.
                refreshResetEvent.Set();
            }
        }

        #endregion
    }
}
