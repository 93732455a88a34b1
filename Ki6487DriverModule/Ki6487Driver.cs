/*
 * Drives an instrument that measures current or resistance and sources DC voltage. Each instrument
 * property either forwards to a simulator object when IsSimulated is true or sends SCPI queries
 * and writes through the base-class communicator. Setting Connected to true builds the simulator
 * if needed, pushes the enabled stored settings in a fixed order, and starts the monitor-pane
 * refresh timer; setting it to false stops the timer and drops the simulator. Each timer tick is
 * guarded by a ManualResetEventSlim and writes amplitude, ranges and a fresh reading into four
 * data channels created by AddToMonitorPane, so AddToMonitorPane must run before Connected
 * changes. A current reading above the compliance limit can switch the source off, and AC,
 * frequency and current-source members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using PrisaDex.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Exceptions;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.ViewModels;
using PrisaDex.Views;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;

namespace PrisaDex
{
    [Scriptable()]
    public class Ki6487Driver : InstrumentDriverBase, ISource, IMeter
    {
        #region Constructors

        /// <summary>
        /// The factories are stored rather than called here: settingsFactory runs in
        /// GetDefaultSettings, and simulatorFactory runs only when a simulated connection is made.
        /// </summary>
        public Ki6487Driver(
            ICommunicator communicator,
            Func<Ki6487Settings> settingsFactory,
            Func<Ki6487Settings, Ki6487Simulator> simulatorFactory,
            IDataFeedEngine dataFeedEngine,
            ILoggerFacade logger,
            IUserPreferences userPreferences)
            : base(communicator)
        {
            DriverName = "KI6487";
            Description = "Keithley 6487 picoammeter and voltage source";

            this.settingsFactory = settingsFactory;
            this.simulatorFactory = simulatorFactory;
            DataFeedEngine = dataFeedEngine;
            this.logger = logger;
            this.userPreferences = userPreferences;

            // The reported version comes from the assembly that contains the runtime type, so a
            // subclass in another assembly reports that assembly's version.
            Version = Assembly.GetAssembly(GetType()).GetName().Version.ToString();
            // Stays empty until InstantiateDataChannels fills it from AddToMonitorPane;
            // DataChannels.Add there throws on a duplicate key, so channels can be created only
            // once per driver.
            DataChannels = new Dictionary<string, DataChannel>();
            // Starts in the set state, meaning no refresh is in progress, so the first timer tick
            // can run and DisconnectCallback does not wait needlessly.
            refreshResetEvent = new ManualResetEventSlim(true);

            // The callback is registered in the constructor, so it is in place before any
            // connection is made; the base class decides when to call it.
            RegisterDisconnectCallback(DisconnectCallback, 750);
            cancellationTokenSource = null;
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised by OnDisconnectionComplete once DisconnectCallback has waited for any in-flight
        /// refresh to finish.
        /// </summary>
        public event EventHandler DisconnectionComplete;

        #endregion

        #region Nested Classes/Enums

        /// <summary>
        /// Measurement status register
        /// </summary>
        [Scriptable()]
        [Flags]
        public enum MeasurementStatusRegisterFlags
        {
            /// <summary>
            /// No error.
            /// </summary>
            [Description("No error")]
            None = 0,

            /// <summary>
            /// Low limit 1 fail (LL1F)
            /// </summary>
            [Description("Low Limit 1 Fail (LL1F)")]
            LowLimit1Fail = 1 << 1,

            /// <summary>
            /// High limit 1 fail (HL1F)
            /// </summary>
            [Description("High Limit 1 Fail (HL1F)")]
            HighLimit1Fail = 1 << 2,

            /// <summary>
            /// Low limit 2 fail (LL2F)
            /// </summary>
            [Description("Low Limit 2 Fail (LL2F)")]
            LowLimit2Fail = 1 << 3,

            /// <summary>
            /// High limit 2 fail (HL2F)
            /// </summary>
            [Description("High Limit 2 Fail (HL2F)")]
            HighLimit2Fail = 1 << 4,

            /// <summary>
            /// Limits pass (LP)
            /// </summary>
            [Description("Limits Pass (LP)")]
            LimitsPass = 1 << 5,

            /// <summary>
            /// Reading available (RAV)
            /// </summary>
            [Description("Reading Available (RAV)")]
            ReadingAvailable = 1 << 6,

            /// <summary>
            /// Reading overflow (ROF)
            /// </summary>
            [Description("Reading Overflow (ROF)")]
            ReadingOverflow = 1 << 7,

            /// <summary>
            /// Buffer available (BAV)
            /// </summary>
            [Description("Buffer Available (BAV)")]
            BufferAvailable = 1 << 8,

            /// <summary>
            /// Buffer full (BFL)
            /// </summary>
            [Description("Buffer Full (BFL)")]
            BufferFull = 1 << 9,

            /// <summary>
            /// Input overvoltage (IOV)
            /// </summary>
            [Description("Input Overvoltage (IOV)")]
            OverVoltageProtection = 1 << 10,

            /// <summary>
            /// Output interlock asserted (INT)
            /// </summary>
            [Description("Output Interlock Asserted (INT)")]
            OutputInterlockAsserted = 1 << 11,

            /// <summary>
            /// Voltage source compliance (VSC)
            /// </summary>
            [Description("Voltage Source Compliance (VSC)")]
            Compliance = 1 << 14,

            /// <summary>
            /// Unused
            /// </summary>
            [Description("Unused")]
            Unused = 1 << 15
        };

        #endregion

        #region Fields

        /// <summary>
        /// Identifies the help content for this module to the host.
        /// </summary>
        public const string HelpTarget = "Ki6487DriverModule"; // name of your module

        /// <summary>
        /// This name and the other channel-name constants become keys in DataChannels and channel
        /// names in the data feed.
        /// </summary>
        public const string MeasurementDataChannelName = "Measurement";

        public const string MeasurementRangeDataChannelName = "MeasurementRange";

        /// <summary>
        /// Logged and wrapped in OperationFailedException when FetchAndReadHelper cannot parse a
        /// reading as a number.
        /// </summary>
        public const string ReadErrorMessage = "Read response was not formatted correctly.  The instrument may not be in " +
            "single-measurement mode.";
        
        public const string SourceAmplitudeDataChannelName = "SourceAmplitude";
        
        public const string SourceRangeDataChannelName = "SourceRange";

        /// <summary>
        /// In milliseconds. It sets the monitor timer interval and each data channel's rate, and it
        /// is also the longest time DisconnectCallback waits for a refresh to finish.
        /// </summary>
        private const int DataChannelRefreshInterval = 300;

        /// <summary>
        /// Message shared by the members that throw NotSupportedException; AcValueMode throws
        /// without it.
        /// </summary>
        private const string NotSupportedMessage = "This function is not supported on the KI 6487.";

        /// <summary>
        /// Cancelled by Abort and CancelLongRunningProcesses; both use a null-conditional call, so
        /// while it is null neither does anything.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;

        private readonly ILoggerFacade logger;

        private readonly IUserPreferences userPreferences;

        /// <summary>
        /// Set while no refresh is running. DataChannelTimer_Tick resets it for the length of a
        /// refresh, and DisconnectCallback waits on it.
        /// </summary>
        private readonly ManualResetEventSlim refreshResetEvent;

        private readonly Func<Ki6487Settings> settingsFactory;

        private readonly Func<Ki6487Settings, Ki6487Simulator> simulatorFactory;

        /// <summary>
        /// Assigned only in AddToMonitorPane. StartDataChannelUpdates and StopDataChannelUpdates
        /// dereference it, so Connected cannot change before the driver has been added to a monitor
        /// pane.
        /// </summary>
        private IMonitorPaneTemplate monitorPaneTemplate;

        /// <summary>
        /// Cache behind ComplianceLimit. It is null until the first get, which queries the
        /// instrument, or the first set.
        /// </summary>
        private double? complianceLimit;

        #endregion

        #region Properties

        /// <summary>
        /// This member and the other members that throw NotSupportedException fill ISource and
        /// IMeter slots this instrument lacks; IsAcSupported and IsCurrentSource both return false
        /// for the same reason.
        /// </summary>
        [Scriptable]
        public double AcFrequencyMax
        {
            get { throw new NotSupportedException(NotSupportedMessage); }

            set { throw new NotSupportedException(NotSupportedMessage); }
        }

        [Scriptable]
        public double AcFrequencyMin
        {
            get { throw new NotSupportedException(NotSupportedMessage); }

            set { throw new NotSupportedException(NotSupportedMessage); }
        }

        [Scriptable]
        public AcValueMode AcValueMode
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        [Scriptable]
        public double ApertureTime
        {
            get { throw new NotSupportedException(NotSupportedMessage); }

            set { throw new NotSupportedException(NotSupportedMessage); }
        }

        /// <summary>
        /// A flag indicating whether driver is initialized.
        /// </summary>
        public override bool Connected
        {
            get
            {
                return base.Connected;
            }

            set
            {
                // Returning early when nothing changes keeps a repeated assignment from stopping
                // the timer and reapplying every setting.
                if (Connected == value)
                {
                    return;
                }

                // The timer is stopped before the connection state changes, so no refresh tick
                // runs against a half-connected or half-disconnected driver.
                StopDataChannelUpdates();

                base.Connected = value;

                if (value)
                {
                    if (IsSimulated)
                    {
                        // The simulator must exist before ApplySettings, because every property
                        // setter writes to Simulator when IsSimulated is true. It is built from
                        // the current settings object.
                        Simulator = simulatorFactory(Ki6487Settings);
                    }

                    Log("Connected", Category.Info);
                    // Settings are pushed before OnConnectedComplete and before the timer starts,
                    // so listeners and the first refresh see the configured state.
                    ApplySettings();
                    OnConnectedComplete();
                    StartDataChannelUpdates();
                }
                else
                {
                    Log("Disconnected", Category.Info);
                    // Simulator is cleared after the channels are marked inactive. Any simulated
                    // property access after this point dereferences null.
                    SetDataChannelsInactive();
                    Simulator = null;
                }
            }
        }

        [Scriptable]
        public double CurrentAmplitude
        {
            get { throw new NotSupportedException(NotSupportedMessage); }

            set { throw new NotSupportedException(NotSupportedMessage); }
        }

        [Scriptable]
        public double CurrentDcOffset
        {
            get { throw new NotSupportedException(NotSupportedMessage); }

            set { throw new NotSupportedException(NotSupportedMessage); }
        }

        [Scriptable]
        public bool InCompliance
        {
            // Masks bit 14 of the measurement status register. The result is either Compliance
            // (16384) or None (0), so the greater-than-zero test is a bit test. In simulation
            // MeasurementStatus returns None, so this is always false there.
            get { return (MeasurementStatus & MeasurementStatusRegisterFlags.Compliance) > 0; }
        }

        /// <summary>
        /// Gets or sets the current compliance value for the current module, in Amps.
        /// </summary>
        [Scriptable]
        public double ComplianceLimit
        {
            // On the first get, with no cached value, VoltageSourceCurrentLimit is queried (which
            // needs a connection) and the result is cached. Later gets return the cache without a
            // query, so a limit written directly through VoltageSourceCurrentLimit does not reach
            // this value.
            get
            {
                if (complianceLimit.HasValue)
                {
                    return complianceLimit.Value;
                }

                complianceLimit = VoltageSourceCurrentLimit;
                return complianceLimit.Value;
            }

            set
            {
                // The instrument or simulator is written first. If that write throws, the cached
                // value stays unchanged.
                VoltageSourceCurrentLimit = value;
                SetProperty(ref complianceLimit, value);
            }
        }

        /// <summary>
        /// Read by CheckForCurrentCompliance on every current reading; ApplySettings sets it from
        /// the stored settings when its Apply flag is on.
        /// </summary>
        [Scriptable]
        public bool DisableOnCompliance { get; set; }

        /// <summary>
        /// Gets or sets the current measurement auto-range enabled for the current module.
        /// </summary>
        [Scriptable]
        public bool CurrentMeasurementAutoRangeEnabled
        {
            get
            {
                // This is the pattern for most properties below: throw when not connected, then
                // answer from the simulator, or else send a SCPI query and convert the reply with
                // FromScpi or Query<T>.
                ThrowIfNotConnected();

                return IsSimulated
                    ? Simulator.CurrentMeasurementAutoRangeEnabled
                    : Query(":SENSe:CURRent:RANGe:AUTO?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.CurrentMeasurementAutoRangeEnabled = value;
                    return;
                }

                // The setters mirror the getters: write to the simulator and return, or else send
                // the command with the value converted by ToScpi.
                Write(":SENSe:CURRent:RANGe:AUTO " + value.ToScpi());
            }
        }

        /// <summary>
        /// Gets or sets the current measurement auto-range lower limit for the current module.
        /// </summary>
        [Scriptable]
        public double CurrentMeasurementAutoRangeLowerLimit
        {
            get
            {
                ThrowIfNotConnected();

                return IsSimulated
                    ? Simulator.CurrentMeasurementAutoRangeLowerLimit
                    : Query<double>(":SENSe:CURRent:RANGe:LLIMit?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.CurrentMeasurementAutoRangeLowerLimit = value;
                    return;
                }

                // FormattableString.Invariant formats the double with a period decimal separator
                // whatever the current culture; 2e-9 becomes "2E-09".
                Write(FormattableString.Invariant($":SENSe:CURRent:RANGe:LLIMit {value}"));
            }
        }

        /// <summary>
        /// Gets or sets the current measurement auto-range upper limit for the current module.
        /// </summary>
        [Scriptable]
        public double CurrentMeasurementAutoRangeUpperLimit
        {
            get
            {
                ThrowIfNotConnected();

                return IsSimulated
                    ? Simulator.CurrentMeasurementAutoRangeUpperLimit
                    : Query<double>(":SENSe:CURRent:RANGe:ULIMit?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.CurrentMeasurementAutoRangeUpperLimit = value;
                    return;
                }

                Write(FormattableString.Invariant($":SENSe:CURRent:RANGe:ULIMit {value}"));
            }
        }

        /// <summary>
        /// Gets or sets the current measurement range for the current module.
        /// </summary>
        [Scriptable]
        public double CurrentMeasurementRange
        {
            get
            {
                ThrowIfNotConnected();

                return IsSimulated
                    ? Simulator.CurrentMeasurementRange
                    : Query<double>(":SENSe:CURRent:RANGe?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.CurrentMeasurementRange = value;
                    return;
                }

                Write(FormattableString.Invariant($":SENSe:CURRent:RANGe {value}"));
            }
        }

        /// <summary>
        /// Gets or sets the digital filter count for the current module.
        /// </summary>
        [Scriptable]
        public int DigitalFilterCount
        {
            get
            {
                ThrowIfNotConnected();

                return IsSimulated
                    ? Simulator.DigitalFilterCount
                    : Query<int>(":SENSe:AVERage:COUNt?");
            }
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.DigitalFilterCount = value;
                    return;
                }

                // Integers are interpolated directly. Only double values in this class go through
                // FormattableString.Invariant.
                Write($":SENSe:AVERage:COUNt {value}");
            }
        }

        /// <summary>
        /// Gets or sets the digital filter enabled for the current module.
        /// </summary>
        [Scriptable]
        public bool DigitalFilterEnabled
        {
            get
            {
                ThrowIfNotConnected();

                return IsSimulated
                    ? Simulator.DigitalFilterEnabled
                    : Query(":SENSe:AVERage:STATe?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.DigitalFilterEnabled = value;
                    return;
                }

                Write($":SENSe:AVERage:STATe {value.ToScpi()}");
            }
        }

        /// <summary>
        /// Gets or sets the digital filter type for the current module.
        /// </summary>
        [Scriptable]
        public DigitalFilterType DigitalFilterType
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.DigitalFilterType;
                }

                // The instrument replies with short forms. "MOV" maps to Moving and "REP" to
                // Repeating; any other reply, including the long form, throws
                // OperationFailedException.
                string response = Query(":SENSe:AVERage:TCONtrol?");
                switch (response)
                {
                    case "MOV":
                        return DigitalFilterType.Moving;

                    case "REP":
                        return DigitalFilterType.Repeating;

                    default:
                        throw new OperationFailedException($"Unexpected response from instrument, :SENSe:AVERage:TCONtrol?: {response}");
                }
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.DigitalFilterType = value;
                    return;
                }

                switch (value)
                {
                    case DigitalFilterType.Moving:
                        // Writes use the long keyword forms, while the getter accepts only the
                        // short forms the instrument returns.
                        Write(":SENSe:AVERage:TCONtrol MOVing");
                        break;

                    case DigitalFilterType.Repeating:
                        Write(":SENSe:AVERage:TCONtrol REPeating");
                        break;

                    default:
                        // Any DigitalFilterType value other than the two handled is rejected
                        // before anything is sent.
                        throw new ArgumentOutOfRangeException(nameof(value), value, null);
                }
            }
        }

        /// <summary>
        /// Gets driver name
        /// </summary>
        [Scriptable]
        public override string DriverName { get; }

        /// <summary>
        /// Gets the friendly name of the driver for use in displaying in the UI
        /// </summary>
        public override string FriendlyName
        {
            // Fixed display text, separate from DriverName, which stays "KI6487".
            get { return "Keithley 6487"; }
        }

        /// <summary>
        /// Gets or sets the enable analog filter damping for the current module.
        /// </summary>
        [Scriptable]
        public bool EnableAnalogFilterDamping 
        {
            get
            {
                ThrowIfNotConnected();

                return IsSimulated
                    ? Simulator.EnableAnalogFilterDamping
                    : Query(":SENSe:DAMPing:STATe?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.EnableAnalogFilterDamping = value;
                    return;
                }

                Write($":SENSe:DAMPing:STATe {value.ToScpi()}");
            }
        }

        [Scriptable]
        public double Frequency
        {
            get { throw new NotSupportedException(NotSupportedMessage); }

            set { throw new NotSupportedException(NotSupportedMessage); }
        }

        public double FrequencyVoltageRange
        {
            get { throw new NotSupportedException(NotSupportedMessage); }

            set { throw new NotSupportedException(NotSupportedMessage); }
        }

        [Scriptable]
        public bool InterlockEnabled
        {
            get
            {
                ThrowIfNotConnected();

                return IsSimulated
                    ? Simulator.InterlockEnabled
                    : Query(":SOURce:VOLTage:INTerlock?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.InterlockEnabled = value;
                    return;
                }

                Write($":SOURce:VOLTage:INTerlock {value.ToScpi()}");
            }
        }

        /// <summary>
        /// Gets a value indicating whether this driver's instrument can perform AC operations
        /// (generate a sinusoid or measure an AC waveform).
        /// </summary>
        [Scriptable()]
        public bool IsAcSupported
        {
            get
            {
                // Returns false to match the AC members, which all throw NotSupportedException.
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this driver's instrument can source current.
        /// </summary>
        [Scriptable()]
        public bool IsCurrentSource
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this driver's instrument is settling.
        /// </summary>
        /// <returns>
        /// Always false because this instrument does not support the settling feature.
        /// </returns>
        [Scriptable()]
        public bool IsSettling
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this driver's instrument can source voltage.
        /// </summary>
        [Scriptable()]
        public bool IsVoltageSource
        {
            get
            {
                // Returns true because the source side is driven only through the voltage members,
                // such as VoltageAmplitude and Voltage(double).
                return true;
            }
        }

        [Scriptable]
        public double MaxCurrent
        {
            // The maximum possible current is 52.5 mA, but currents larger than the compliance limit
            // can only be produced for a fraction of a second when the limit is reached.
            //
            // MaxCurrent is used do determine the actual output voltage when the source is providing
            // power to a load with an unknown resistance, therefore the compliance limit is returned here.
            get
            {
                // Reads the limit fresh on every call, not the ComplianceLimit cache, so every
                // access needs a connection and, on hardware, sends a query.
                return VoltageSourceCurrentLimit;
            }
        }

        [Scriptable]
        public double MaxFrequency
        {
            get { throw new NotSupportedException(NotSupportedMessage); }
        }

        [Scriptable]
        public double MaxVoltage
        {
            // A fixed value that is never read from the instrument and does not depend on
            // VoltageSourceRangeInVolts.
            get { return 505; }
        }

        /// <summary>
        /// Gets or sets the measure function for the current module.
        /// </summary>
        [Scriptable]
        public MeasureFunction MeasureFunction
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.MeasureFunction;
                }

                // Resistance mode is a flag here rather than a separate function. Reply "0" maps
                // to Current and "1" maps to Resistance; any other reply throws.
                string response = Query<string>(":SENSe:OHMS?");
                switch (response)
                {
                    case "0":
                        return MeasureFunction.Current;

                    case "1":
                        return MeasureFunction.Resistance;

                    default:
                        throw new OperationFailedException($"Unexpected response from instrument, :SENSe:FUNCtion?: {response}");
                }
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    // The simulator path rejects Voltage explicitly, because the simulator would
                    // otherwise accept any enum value. The hardware path rejects it through the
                    // default case below.
                    if (value == MeasureFunction.Voltage)
                    {
                        throw new ArgumentOutOfRangeException(nameof(value), value, null);
                    }

                    Simulator.MeasureFunction = value;
                    return;
                }

                // Only Current and Resistance produce a command text; every other value throws
                // before anything is written.
                string text;
                switch (value)
                {
                    case MeasureFunction.Current:
                        text = "0";
                        break;

                    case MeasureFunction.Resistance:
                        text = "1";
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(value), value, "Voltage is not supported on this instrument");
                }
                
                Write("SENSe:OHMS " + text);
            }
        }

        /// <summary>
        /// Null until AddToMonitorPane runs InstantiateDataChannels; RefreshDataChannelValues
        /// dereferences it, as it does the other three channel properties.
        /// </summary>
        public DataChannel MeasurementDataChannel { get; private set; }

        public DataChannel MeasurementRangeDataChannel { get; private set; }

        /// <summary>
        /// Gets the measurement status register.
        /// </summary>
        [Scriptable]
        public MeasurementStatusRegisterFlags MeasurementStatus
        {
            get
            {
                ThrowIfNotConnected();

                // The integer reply is cast straight to the flags type; for example, a reply of
                // 16388 gives Compliance | HighLimit1Fail. In simulation the register always reads
                // None.
                return IsSimulated
                    ? MeasurementStatusRegisterFlags.None
                    : (MeasurementStatusRegisterFlags)Query<int>("STATus:MEASurement:CONDition?");
            }
        }

        [Scriptable]
        public bool InterlockOpen
        {
            get
            {
                ThrowIfNotConnected();
                // In simulation the interlock never reports open.
                return IsSimulated
                    ? false
                    : Query("SOUR:VOLT:INT:FAIL?").FromScpi();
            }
        }

        [Scriptable]
        public MeasureMode MeasureMode
        {
            // A fixed default value; the setter ignores what it is given.
            get { return default(MeasureMode); }
            set { }
        }

        /// <summary>
        /// Gets or sets the median filter enabled for the current module.
        /// </summary>
        [Scriptable]
        public bool MedianFilterEnabled
        {
            get
            {
                ThrowIfNotConnected();

                return IsSimulated
                    ? Simulator.MedianFilterEnabled
                    : Query(":SENSe:MEDian:STATe?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.MedianFilterEnabled = value;
                    return;
                }

                Write($":SENSe:MEDian:STATe {value.ToScpi()}");
            }
        }

        /// <summary>
        /// Gets or sets the median filter rank for the current module.
        /// </summary>
        [Scriptable]
        public int MedianFilterRank
        {
            get
            {
                ThrowIfNotConnected();

                return IsSimulated
                    ? Simulator.MedianFilterRank
                    : Query<int>(":SENSe:MEDian:RANK?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.MedianFilterRank = value;
                    return;
                }

                Write($":SENSe:MEDian:RANK {value}");
            }
        }

        [Scriptable]
        public double MinFrequency
        {
            get { throw new NotSupportedException(NotSupportedMessage); }
        }

        /// <summary>
        /// Gets or sets the output enabled for the current module.
        /// </summary>
        [Scriptable]
        public bool OutputEnabled
        {
            get
            {
                ThrowIfNotConnected();

                // Reading the output state has a side effect: a true result clears
                // DisabledDueToComplianceLimit. That flag therefore stays set only until someone
                // sees the output turned back on.
                var outputEnabled = IsSimulated
                    ? Simulator.OutputEnabled
                    : Query(":SOURce:VOLTage:STATe?").FromScpi();

                if (outputEnabled)
                {
                    DisabledDueToComplianceLimit = false;
                }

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

                // Setting the output does not touch DisabledDueToComplianceLimit; only this getter
                // and CheckForCurrentCompliance change it.
                Write($":SOURce:VOLTage:STATe {value.ToScpi()}");
            }
        }

        [Scriptable]
        public bool Overload
        {
            // Always false; overload is not read from the instrument.
            get { return false; }
        }

        [Scriptable]
        public double Phase
        {
            get { throw new NotSupportedException(NotSupportedMessage); }

            set { throw new NotSupportedException(NotSupportedMessage); }
        }

        /// <summary>
        /// Gets or sets the range.
        /// </summary>
        [Scriptable]
        public double Range
        {
            // An alias for CurrentMeasurementRange in both directions, so IMeter callers reach the
            // current-measurement range.
            get { return CurrentMeasurementRange; }

            set { CurrentMeasurementRange = value; }
        }

        [Scriptable]
        public double Resolution
        {
            get { throw new NotSupportedException(NotSupportedMessage); }

            set { throw new NotSupportedException(NotSupportedMessage); }
        }

        [Scriptable]
        public double SettleTimeout
        {
            // Settling is not supported, so the timeout always reads 0 and writes are ignored.
            get { return 0; }
            set { }
        }

        [Scriptable]
        public SourceShape Shape
        {
            // Only DC is offered. The setter ignores its value, and AvailableSourceShapes lists
            // only Dc.
            get { return SourceShape.Dc; }
            set { }
        }

        public List<SourceShape> AvailableSourceShapes
        {
            // Builds a new list on each call, so callers may change it without affecting the
            // driver.
            get { return new List<SourceShape>() { SourceShape.Dc }; }
        }

        /// <summary>
        /// Non-null only while connected in simulated mode. The Connected setter creates it and
        /// clears it.
        /// </summary>
        public Ki6487Simulator Simulator { get; private set; }

        public DataChannel SourceAmplitudeDataChannel { get; private set; }

        /// <summary>
        /// Gets or sets the SourceMode.
        /// </summary>
        [Scriptable]
        public SourceMode SourceMode
        {
            // Fixed at Level. RefreshDataChannelValues uses it to choose the data type of the
            // source channels.
            get { return SourceMode.Level; }

            set { }
        }

        public DataChannel SourceRangeDataChannel { get; private set; }

        [Scriptable]
        public ScpiUtilities.StatusRegister Status
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    // In simulation the status byte is always the default value, with no bits set.
                    return default(ScpiUtilities.StatusRegister);
                }

                // The *STB? reply is cast to the shared status-register type in the same way as
                // MeasurementStatus.
                return (ScpiUtilities.StatusRegister)Query<int>("*STB?");
            }
        }

        [Scriptable]
        public bool SupportsCurrentMeasurements
        {
            get { return true; }
        }

        [Scriptable]
        public bool SupportsResistanceMeasurements
        {
            get { return true; }
        }

        [Scriptable]
        public bool SupportsVoltageMeasurements
        {
            // False, matching MeasureFunction, which rejects Voltage.
            get { return false; }
        }

        /// <summary>
        /// Gets or sets the voltage Amplitude for the current module.
        /// </summary>
        [Scriptable]
        public double VoltageAmplitude
        {
            get
            {
                ThrowIfNotConnected();

                // Voltage(double) and RefreshDataChannelValues both go through this property, and
                // ApplySettings and DoFinishOperations write to it.
                return IsSimulated
                    ? Simulator.VoltageAmplitude
                    : Query<double>(":SOURce:VOLTage:AMPLitude?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.VoltageAmplitude = value;
                    return;
                }

                Write(FormattableString.Invariant($":SOURce:VOLTage:AMPLitude {value}"));
            }
        }

        [Scriptable]
        public double VoltageDcOffset
        {
            get { throw new NotSupportedException(NotSupportedMessage); }

            set { throw new NotSupportedException(NotSupportedMessage); }
        }

        /// <summary>
        /// Gets or sets the voltage source current limit for the current module.
        /// </summary>
        [Scriptable]
        public double VoltageSourceCurrentLimit
        {
            get
            {
                ThrowIfNotConnected();

                // The live source current limit. ComplianceLimit caches it and MaxCurrent reads it
                // each time.
                return IsSimulated
                    ? Simulator.VoltageSourceCurrentLimit
                    : Query<double>(":SOURce:VOLTage:ILIMit?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.VoltageSourceCurrentLimit = value;
                    return;
                }

                Write(FormattableString.Invariant($":SOURce:VOLTage:ILIMit {value}"));
            }
        }

        /// <summary>
        /// Gets or sets the voltage source range in volts for the current module.
        /// </summary>
        [Scriptable]
        public double VoltageSourceRangeInVolts
        {
            get
            {
                ThrowIfNotConnected();

                // Maps to the simulator member VoltageSourceRange, which has a different name from
                // this property.
                return IsSimulated
                    ? Simulator.VoltageSourceRange
                    : Query<double>(":SOURce:VOLTage:RANGe?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.VoltageSourceRange = value;
                    return;
                }

                Write(FormattableString.Invariant($":SOURce:VOLTage:RANGe {value}"));
            }
        }

        /// <summary>
        /// Gets or sets the zero check enabled value.
        /// </summary>
        [Scriptable]
        public bool ZeroCheckEnabled
        {
            get
            {
                ThrowIfNotConnected();

                // PerformZeroCorrection requires this to read true before it starts.
                return IsSimulated
                    ? Simulator.ZeroCheckEnabled
                    : Query(":SYSTem:ZCHeck?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.ZeroCheckEnabled = value;
                    return;
                }

                Write($":SYSTem:ZCHeck {value.ToScpi()}");
            }
        }

        /// <summary>
        /// Gets or sets the zero correction enabled value.
        /// </summary>
        [Scriptable]
        public bool ZeroCorrectionEnabled
        {
            get
            {
                ThrowIfNotConnected();

                return IsSimulated
                    ? Simulator.ZeroCorrectionEnabled
                    : Query(":SYSTem:ZCORrect:STATe?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.ZeroCorrectionEnabled = value;
                    return;
                }

                // Built by concatenation instead of interpolation; the command text is the same
                // either way.
                Write(":SYSTem:ZCORrect:STATe " + value.ToScpi());
            }
        }

        /// <summary>
        /// Set by CheckForCurrentCompliance when it turns the output off, and cleared when the
        /// OutputEnabled getter reads the output as on.
        /// </summary>
        public bool DisabledDueToComplianceLimit { get; private set; }

        /// <summary>
        /// Receives the data channels created in InstantiateDataChannels.
        /// </summary>
        protected IDataFeedEngine DataFeedEngine { get; }

        /// <summary>
        /// Casts the base Settings object each time it is used; settings of any other type throw
        /// InvalidCastException.
        /// </summary>
        private Ki6487Settings Ki6487Settings => (Ki6487Settings)Settings;

        #endregion

        #region Methods

        /// <summary>
        /// Gets the instrument operation to carry out when the test completes.
        /// If there is no operation to perform, NULL is returned.
        /// </summary>
        /// <returns>The instrument operation to perform.</returns>
        public override InstrumentFinishOperation GetFinishOperation()
        {
            // The description is built now from the current settings, while DoFinishOperations
            // runs later and reads the settings again, so settings changed in between can make the
            // two differ. The operation is marked enabled even when the description is "No changes
            // to instrument".
            return new InstrumentFinishOperation(
                GetFinishOperationDescription(),
                DoFinishOperations)
            {
                InstrumentName = Name,
                IsEnabled = true,
            };
        }

        /// <summary>
        /// Aborts the driver.
        /// </summary>
        [Scriptable()]
        public void Abort()
        {
            // Non-blocking; it only signals the cancellation source when one exists.
            cancellationTokenSource?.Cancel();
        }

        [Scriptable]
        public void AcConfigureBandwidth(double minFreq, double maxFreq)
        {
            throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Adds this driver's presentation elements to the specified pane.
        /// </summary>
        /// <param name="templateService">The monitor pane template service used to contain presentation elements.</param>
        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            // The template service returns an id, which is used to look up the template object
            // that the timer and header settings below configure.
            string id = templateService.AddTemplate(this);
            monitorPaneTemplate = templateService.GetTemplate(id);
            // Channels are created before the view model is built and before any connection, since
            // the refresh tick writes to them. A second call would throw on duplicate dictionary
            // keys.
            InstantiateDataChannels();
            var view = new Ki6487DriverMonitor(new Ki6487DriverMonitorViewModel(this, monitorPaneTemplate, userPreferences));

            monitorPaneTemplate.Header = $"Keithley 6487 Picoammeter/Voltage Source  (\"{Name}\")";
            monitorPaneTemplate.EmbeddedView = view;
            monitorPaneTemplate.ValueVisible = true;
            monitorPaneTemplate.StatusVisible = true;
            monitorPaneTemplate.ConnectionSwitchEnabled = true;
            // The interval matches the data channel rate. The timer is only configured here;
            // Connected starts and stops it.
            monitorPaneTemplate.RefreshTimer.Interval = TimeSpan.FromMilliseconds(DataChannelRefreshInterval);
            // The handler is attached once here and stays attached. Connected only starts and
            // stops the timer.
            monitorPaneTemplate.RefreshTimer.Tick += DataChannelTimer_Tick;
        }

        /// <summary>
        /// Adds this driver's presentation elements to the Utilities pane.
        /// </summary>
        /// <param name="templateService">The Utility pane template service used to contain presentation elements.</param>
        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
        }

        /// <summary>
        /// Instructs the driver to stop any long-running processes that may be currently running.  This method call is 
        /// non-blocking (i.e., it does not wait to stop the processes before returning.)
        /// </summary>
        public override void CancelLongRunningProcesses()
        {
            // Same action as Abort. It returns at once and has no effect while the source is null.
            cancellationTokenSource?.Cancel();
        }

        [Scriptable]
        public void Configure(MeasureMode mode, double range, double resolution)
        {
            throw new NotSupportedException(NotSupportedMessage);
        }

        [Scriptable]
        public void Current(double currentInAmps)
        {
            throw new NotSupportedException(NotSupportedMessage);
        }

        [Scriptable]
        public void Current(double currentInAmps, double frequencyInHz, double dcOffsetInAmps, double phaseInDegrees)
        {
            throw new NotSupportedException(NotSupportedMessage);
        }

        [Scriptable]
        public double Fetch(double timeoutInMs)
        {
            ThrowIfNotConnected();

            // ":FETCh?" returns the latest reading without starting a new measurement, so
            // Initiate, or an earlier trigger, should come first to get fresh data.
            return FetchAndReadHelper(":FETCh?");
        }

        /// <summary>
        /// Gets the default settings to use for this driver.
        /// </summary>
        /// <returns>Default driver settings.</returns>
        public override DeviceSettings GetDefaultSettings()
        {
            // Each call produces a new settings instance from the injected factory.
            return settingsFactory();
        }

        /// <summary>
        /// Performs necessary initialization tasks such as data channel initialization. This method must 
        /// be called immediately after instantiaion.
        /// Functionality that should not be performed in the constructor (e.g., registering callbacks)
        /// should be performed in this method.
        /// </summary>
        public override void Initialize()
        {
        }

        [Scriptable]
        public void Initiate()
        {
            ThrowIfNotConnected();

            // In simulation there is no trigger step, because Simulator.Read produces a value
            // directly.
            if (IsSimulated)
            {
                return;
            }

            Write("INITiate");
        }

        /// <summary>
        /// Performs the process to obtain the zero corrective value.
        /// </summary>
        /// <exception cref="InvalidOperationException">Thrown in the case when zero check is not enabled.</exception>
        public void PerformZeroCorrection()
        {
            // Zero check must already be on; the getter also throws when the driver is not
            // connected.
            if (!ZeroCheckEnabled)
            {
                throw new InvalidOperationException("Zero check must be enabled before performing zero correction");
            }

            // Correction is turned off before the acquire so that no correction is active when the
            // new offset is taken; the last two steps then apply it with zero check off.
            ZeroCorrectionEnabled = false;

            // Get offset
            AcquireNewZeroCorrectValue();

            // Take the ammeter out of the zero state, perform a zero correction.
            ZeroCheckEnabled = false;
            ZeroCorrectionEnabled = true;
        }

        [Scriptable]
        public double Read(double timeoutInMs)
        {
            // ":READ?" triggers and fetches a reading in one command, so each call starts a new
            // measurement. The connection check is done inside the helper.
            return FetchAndReadHelper(":READ?");
        }

        [Scriptable]
        public void Voltage(double voltageInVolts)
        {
            // The amplitude is written before the output is enabled, so the output comes on at the
            // new level rather than the previous one.
            VoltageAmplitude = voltageInVolts;
            OutputEnabled = true;
        }

        [Scriptable]
        public void Voltage(double voltageInVolts, double frequencyInHz, double dcOffsetInVolts, double phaseInDegrees)
        {
            throw new NotSupportedException(NotSupportedMessage);
        }

        protected virtual void DoFinishOperations(CancellationToken cancellationToken)
        {
            // Amplitude is applied before the output state, so a finish that turns the output on
            // sources the finish amplitude straight away. Each step runs only when its Apply flag
            // is set.
            if (Ki6487Settings.ApplyAmplitudeAtFinish)
            {
                VoltageAmplitude = Ki6487Settings.AmplitudeAtFinish;
            }

            if (Ki6487Settings.ApplyOutputEnabledAtFinish)
            {
                OutputEnabled = Ki6487Settings.OutputEnabledAtFinish;
            }
        }

        protected virtual string GetFinishOperationDescription()
        {
            // For example, with both flags on, amplitude 0 and output off, the result is "Go to 0
            // V, Turn off output"; with both flags off it is "No changes to instrument".
            var description = string.Empty;

            if (Ki6487Settings.ApplyAmplitudeAtFinish)
            {
                description += $"Go to {Ki6487Settings.AmplitudeAtFinish} V";
            }

            if (Ki6487Settings.ApplyOutputEnabledAtFinish)
            {
                // A separator is added only when the amplitude part was already written.
                if (!string.IsNullOrEmpty(description))
                {
                    description += ", ";
                }

                var parameter = Ki6487Settings.OutputEnabledAtFinish ? "on" : "off";
                description += $"Turn {parameter} output";
            }

            if (string.IsNullOrEmpty(description))
            {
                description = "No changes to instrument";
            }

            return description;
        }

        protected virtual void ApplySettings()
        {
            // Every block runs only when its Apply flag is set, and the order of the blocks is
            // deliberate; the output state comes last, after every other setting.
            if (Ki6487Settings.ApplyCurrentMeasurementAutoRangeLowerLimit)
            {
                CurrentMeasurementAutoRangeLowerLimit = Ki6487Settings.CurrentMeasurementAutoRangeLowerLimit;
            }

            if (Ki6487Settings.ApplyCurrentMeasurementAutoRangeUpperLimit)
            {
                CurrentMeasurementAutoRangeUpperLimit = Ki6487Settings.CurrentMeasurementAutoRangeUpperLimit;
            }

            // With auto-range selected in settings only auto-range is turned on and the stored
            // fixed range is not written; otherwise the fixed range is written and auto-range is
            // never explicitly turned off here.
            if (Ki6487Settings.ApplyCurrentMeasurementRange)
            {
                // This property needs to be set given the value of CurrentMeasurementAutoRangeEnabled
                if (Ki6487Settings.CurrentMeasurementAutoRangeEnabled)
                {
                    CurrentMeasurementAutoRangeEnabled = true;
                }
                else
                {
                    CurrentMeasurementRange = Ki6487Settings.CurrentMeasurementRange;
                }
            }

            if (Ki6487Settings.ApplyDigitalFilterCount)
            {
                // This property needs to be set given the value of DigitalFilterEnabled
                DigitalFilterCount = Ki6487Settings.DigitalFilterCount;
            }

            if (Ki6487Settings.ApplyDigitalFilterEnabled)
            {
                // This property needs to be set given the value of DigitalFilterType
                DigitalFilterEnabled = Ki6487Settings.DigitalFilterEnabled;
            }

            if (Ki6487Settings.ApplyDigitalFilterType)
            {
                DigitalFilterType = Ki6487Settings.DigitalFilterType;
            }

            if (Ki6487Settings.ApplyEnableAnalogFilterDamping)
            {
                EnableAnalogFilterDamping = Ki6487Settings.EnableAnalogFilterDamping;
            }

            if (Ki6487Settings.ApplyInterlockEnabled)
            {
                // This property needs to be set given the value of OutputEnabled
                InterlockEnabled = Ki6487Settings.InterlockEnabled;
            }

            if (Ki6487Settings.ApplyMeasureFunction)
            {
                MeasureFunction = Ki6487Settings.MeasureFunction;
            }

            if (Ki6487Settings.ApplyMedianFilterEnabled)
            {
                // This property needs to be set given the value of MedianFilterRank
                MedianFilterEnabled = Ki6487Settings.MedianFilterEnabled;
            }

            if (Ki6487Settings.ApplyMedianFilterRank)
            {
                MedianFilterRank = Ki6487Settings.MedianFilterRank;
            }

            if (Ki6487Settings.ApplyVoltageAmplitude)
            {
                VoltageAmplitude = Ki6487Settings.VoltageAmplitude;
            }

            // Goes through ComplianceLimit rather than VoltageSourceCurrentLimit so the cache used
            // by CheckForCurrentCompliance matches the value written.
            if (Ki6487Settings.ApplyVoltageSourceCurrentLimit)
            {
                // This property needs to be set given the value of OutputEnabled
                ComplianceLimit = Ki6487Settings.VoltageSourceCurrentLimit;
            }

            if (Ki6487Settings.ApplyDisableOnCompliance)
            {
                // Driver-side only: no command is sent, and the value changes how
                // FetchAndReadHelper handles current readings.
                DisableOnCompliance = Ki6487Settings.DisableOnCompliance;
            }

            if (Ki6487Settings.ApplyVoltageSourceRangeInVolts)
            {
                VoltageSourceRangeInVolts = Ki6487Settings.VoltageSourceRangeInVolts;
            }

            if (Ki6487Settings.ApplyZeroCheckEnabled)
            {
                // This property needs to be set given the value of ZeroCorrectionEnabled
                ZeroCheckEnabled = Ki6487Settings.ZeroCheckEnabled;
            }

            if (Ki6487Settings.ApplyZeroCorrectionEnabled)
            {
                ZeroCorrectionEnabled = Ki6487Settings.ZeroCorrectionEnabled;
            }

            // These commands are written on every connect whatever the Apply flags say, so READ?
            // and INITiate trigger one immediate reading.
            SetArmSourceImmediate();
            SetTriggerSourceImmediate();

            // Writing the output last means the source turns on only after range, limit, amplitude
            // and interlock are configured.
            if (Ki6487Settings.ApplyOutputEnabled)
            {
                // This property needs to be set given the value of all the above
                OutputEnabled = Ki6487Settings.OutputEnabled;
            }
        }

        protected virtual void OnDisconnectionComplete()
        {
            // Sends a fresh, empty EventArgs; it does nothing when there are no subscribers.
            DisconnectionComplete?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Refresh data channels.
        /// </summary>
        protected void RefreshDataChannelValues()
        {
            // Returns quietly when disconnected, because every property read below would throw.
            if (!Connected)
            {
                return;
            }

            if (DataChannels == null)
            {
                return;
            }

            // Each update issues its own query on hardware, so one refresh sends several commands.
            // MeasureFunction alone is queried twice.
            SourceAmplitudeDataChannel.UpdateCurrentValue(VoltageAmplitude, SourceMode.ToDataType());
            SourceRangeDataChannel.UpdateCurrentValue(VoltageSourceRangeInVolts, SourceMode.ToDataType());
            MeasurementRangeDataChannel.UpdateCurrentValue(CurrentMeasurementRange, MeasureFunction.ToDataType());

            // The reading comes last and triggers a new measurement on each tick. Because it goes
            // through FetchAndReadHelper, it can also switch the output off for compliance.
            MeasurementDataChannel.UpdateCurrentValue(Read(0), MeasureFunction.ToDataType());
        }

        protected virtual void RefreshPropertyValues()
        {
            if (!Connected)
            {
                return;
            }

            // Raising these change notices makes bound views read the properties again, which on
            // hardware sends more queries on every tick.
            RaisePropertyChanged(nameof(OutputEnabled));
            RaisePropertyChanged(nameof(CurrentMeasurementAutoRangeEnabled));
            RaisePropertyChanged(nameof(SourceMode));
            RaisePropertyChanged(nameof(MeasureFunction));
        }

        private double FetchAndReadHelper(string operation)
        {
            // Called again by Fetch; the extra check is harmless and also covers Read, which does
            // not check on its own.
            ThrowIfNotConnected();

            double returnValue;
            // Stays false for simulated reads, so the compliance cutoff never runs in simulation.
            var wasCurrent = false;

            try
            {
                if (IsSimulated)
                {
                    returnValue = Simulator.Read();
                }
                else
                {
                    var text = Query(operation);
                    // Only the first comma-separated field is kept. For example,
                    // "-1.234567E-09A,1.0E+00,0" becomes "-1.234567E-09A".
                    text = text.Split(',')[0].Trim();

                    if (text.EndsWith("A"))
                    {
                        wasCurrent = true;
                        // Continuing the example, the trailing A marks a current and is removed,
                        // leaving "-1.234567E-09", which parses to -1.234567e-9.
                        text = text.Remove(text.Length - 1); // remove the trailing 'A'
                    }
                    else
                    {
                        // TrimEnd removes any run of V, O, H and M characters from the end, so
                        // "1.2E+06OHM" becomes "1.2E+06".
                        text = text.TrimEnd('V', 'O', 'H', 'M'); // remove the trailing V or Ohm
                    }

                    // Parsed with the invariant culture to match the period decimal separator in
                    // the reply; text that is still not numeric throws FormatException, which is
                    // caught below.
                    returnValue = double.Parse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);

                    const double approximateLowerLimit = 9.9e36;

                    // Values at or above this magnitude become NaN. Math.Abs(NaN) is never greater
                    // than the limit, so a NaN reading cannot trigger the compliance cutoff.
                    if (Math.Abs(returnValue) >= approximateLowerLimit)
                    {
                        returnValue = double.NaN;
                    }
                }

                if (wasCurrent)
                {
                    CheckForCurrentCompliance(returnValue);
                }

                return returnValue;
            }
            catch (FormatException ex)
            {
                // Only FormatException is converted. Communication errors and other exceptions
                // from Query propagate unchanged.
                Log(ReadErrorMessage, Category.Exception);
                throw new OperationFailedException(ReadErrorMessage, ex);
            }
        }

        private void AcquireNewZeroCorrectValue()
        {
            // Sent directly, with no simulator branch, unlike the property setters.
            Write(":SYSTem:ZCORrect:ACQuire");
        }

        private void CheckForCurrentCompliance(double current)
        {
            if (!DisableOnCompliance)
            {
                return;
            }

            // Compares magnitudes, so a negative current or limit is judged by its size. For
            // example, -3e-3 against a limit of 2.5e-3 trips the cutoff. OutputEnabled is queried
            // only after the limit is exceeded, because && short-circuits.
            if (Math.Abs(current) > Math.Abs(ComplianceLimit) && OutputEnabled)
            {
                Log($"Turning off source due to compliance limit.  Measured:  {current}, Limit: {ComplianceLimit}", Category.Info);
                // The output is turned off before the flag is set; reading OutputEnabled later as
                // true clears the flag again.
                OutputEnabled = false;
                DisabledDueToComplianceLimit = true;
            }
        }

        /// <summary>
        /// The event handler that gets the data for the device.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void DataChannelTimer_Tick(object sender, EventArgs e)
        {
            // A tick that arrives while a refresh is still running is skipped rather than queued.
            if (!refreshResetEvent.IsSet)
            {
                return;
            }

            // Resetting the event marks a refresh as running, so DisconnectCallback waits for it.
            refreshResetEvent.Reset();

            try
            {
                if (!Connected)
                {
                    return;
                }

                RefreshDataChannelValues();
                RefreshPropertyValues();
            }
            catch (Exception ex)
            {
                // Errors are shown in the monitor pane instead of being thrown from the timer
                // handler, so one failed refresh does not stop later ticks.
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex, $"KI6487 error updating data channels");
            }
            finally
            {
                // Runs on every path, including the early return and the exception, so the event
                // is never left reset.
                refreshResetEvent.Set();
            }
        }

        private void DisconnectCallback()
        {
            // Waits at most one refresh interval for a running tick and ignores the result, so the
            // event is raised even when the refresh has not finished.
            refreshResetEvent.Wait(DataChannelRefreshInterval);
            OnDisconnectionComplete();
        }

        /// <summary>
        /// Instantiates the driver's data channels.
        /// </summary>
        private void InstantiateDataChannels()
        {
            // Each channel is owned by this driver's Name, carries the refresh interval as its
            // rate, and is keyed by its channel name.
            SourceAmplitudeDataChannel = new DataChannel(Name, SourceAmplitudeDataChannelName, "Source amplitude",
                DataType.Numeric, rate: DataChannelRefreshInterval);
            DataChannels.Add(SourceAmplitudeDataChannel.ChannelName, SourceAmplitudeDataChannel);

            // The measurement channel is the only one marked as the default.
            MeasurementDataChannel = new DataChannel(Name, MeasurementDataChannelName, MeasurementDataChannelName, 
                DataType.Numeric, rate: DataChannelRefreshInterval)
            {
                IsDefault = true,
            };
            DataChannels.Add(MeasurementDataChannel.ChannelName, MeasurementDataChannel);

            MeasurementRangeDataChannel = new DataChannel(Name, MeasurementRangeDataChannelName, "Measurement range",
                DataType.Numeric, rate: DataChannelRefreshInterval);
            DataChannels.Add(MeasurementRangeDataChannel.ChannelName, MeasurementRangeDataChannel);

            SourceRangeDataChannel = new DataChannel(Name, SourceRangeDataChannelName, "Source range",
                DataType.Numeric, rate: DataChannelRefreshInterval);
            DataChannels.Add(SourceRangeDataChannel.ChannelName, SourceRangeDataChannel);

            // Add the data channels to the Data Feed.
            DataFeedEngine.AddRange(DataChannels.Values);
        }

        private void Log(string message, Category category)
        {
            // Prefixes each message with DriverName and instance Name, for example "KI6487
            // (meter1):  Connected".
            logger.Log($"{DriverName} ({Name}):  {message}", category, Priority.None);
        }

        private void SetArmSourceImmediate()
        {
            // The arm layer is set to start immediately with a count of one.
            Write("ARM:SOURce IMMediate");
            Write("ARM:COUNt 1");
        }

        private void SetTriggerSourceImmediate()
        {
            // The trigger layer is set the same way, so each READ? produces a single reading.
            Write("TRIGger:SOURce IMMediate");
            Write("TRIGger:COUNt 1");
        }

        private void StartDataChannelUpdates()
        {
            // Relies on monitorPaneTemplate being assigned by AddToMonitorPane.
            monitorPaneTemplate.RefreshTimer.Start();
        }

        private void StopDataChannelUpdates()
        {
            monitorPaneTemplate.RefreshTimer.Stop();
        }

        #endregion
    }
}
