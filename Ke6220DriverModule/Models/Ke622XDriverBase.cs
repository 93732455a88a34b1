/*
 * Drives a current-source instrument by sending SCPI commands through the base driver's Query and
 * Write, or by routing every property to a simulator object when IsSimulated is true. Setting
 * Connected to true creates the simulator when simulated, applies the stored settings, signals
 * completion and starts the monitor pane refresh timer. Setting it to false stops the timer, marks
 * data channels inactive and drops the simulator. Each timer tick refreshes the current-range data
 * channel and raises property changes, guarded by a reset event that the disconnect callback waits
 * on. MonitorPaneTemplate must be assigned before Connected changes, because starting and stopping
 * updates use its timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;

namespace PrisaDex.Models
{
    [Scriptable]
    public abstract class Ke622XDriverBase : InstrumentDriverBase
    {
        public const string HelpTarget = "Ke6220DriverModule";

        public const string CurrentRangeDataChannelName = "CurrentRange";

        /// <summary>
        /// One interval in milliseconds serves three uses: the monitor pane timer period, the data
        /// channel refresh interval, and the longest time DisconnectCallback waits for an in-flight
        /// refresh.
        /// </summary>
        protected const int DataChannelRefreshInterval = 2000;
        private readonly CancellationTokenSource cancellationTokenSource;
        private readonly ILoggerFacade logger;
        /// <summary>
        /// Signaled means no refresh is running. DataChannelTimer_Tick resets it for the length of
        /// a refresh, and DisconnectCallback waits on it.
        /// </summary>
        private readonly ManualResetEventSlim refreshResetEvent;
        /// <summary>
        /// Produces the default settings object returned by GetDefaultSettings.
        /// </summary>
        private readonly Func<Ke622XSettingsBase> settingsFactory;
        /// <summary>
        /// Builds a fresh simulator from the current settings each time a simulated connection is
        /// made.
        /// </summary>
        private readonly Func<Ke622XSettingsBase, Ke622XSimulatorBase> simulatorFactory;
        private IMonitorPaneTemplate monitorPaneTemplate;

        [SuppressMessage("ReSharper", "VirtualMemberCallInConstructor", Justification = "Initialize is not called on any derived classes, so it is safe")]
        protected Ke622XDriverBase(ICommunicator communicator, Func<Ke622XSettingsBase> settingsFactory, Func<Ke622XSettingsBase, Ke622XSimulatorBase> simulatorFactory,
            IDataFeedEngine dataFeedEngine, ILoggerFacade logger) : base(communicator)
        {
            this.settingsFactory = settingsFactory;
            this.simulatorFactory = simulatorFactory;
            this.DataFeedEngine = dataFeedEngine;
            this.logger = logger;

            // GetType() gives the runtime type, so the version comes from the derived driver's
            // assembly rather than this base class's assembly.
            Version = System.Reflection.Assembly.GetAssembly(GetType()).GetName().Version.ToString();
            DataChannels = new Dictionary<string, DataChannel>();
            // Starts signaled so the first tick can proceed and a disconnect before any refresh
            // does not block.
            this.refreshResetEvent = new ManualResetEventSlim(true);

            RegisterDisconnectCallback(DisconnectCallback, 750);

            this.cancellationTokenSource = null;
        }

        /// <summary>
        /// Occurs after the Disconnection is complete
        /// </summary>
        public event EventHandler DisconnectionComplete;

        public override IMonitorPaneTemplate MonitorPaneTemplate
        {
            get { return this.monitorPaneTemplate; }

            protected set
            {
                // The setter also configures the refresh timer and subscribes the tick handler, so
                // assigning the template is what turns on periodic refreshes.
                this.monitorPaneTemplate = value;
                this.monitorPaneTemplate.RefreshTimer.Interval = TimeSpan.FromMilliseconds(DataChannelRefreshInterval);
                this.monitorPaneTemplate.RefreshTimer.Tick += DataChannelTimer_Tick;
            }
        }

        /// <summary>
        /// Gets the source meter status
        /// </summary>
        public ScpiUtilities.StatusRegister Status
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    // A simulated instrument has no status byte, so the all-zero default value is
                    // reported.
                    return default(ScpiUtilities.StatusRegister);
                }

                // The integer reply to *STB? is cast straight to the status register type, so each
                // set bit maps to a flag of that type.
                return (ScpiUtilities.StatusRegister)Query<int>("*STB?");
            }
        }

        /// <summary>
        /// Each member is a single bit and the register value can combine them. For example, a
        /// condition value of 24 reads as Compliance together with ReadingAvailable (8 + 16).
        /// </summary>
        [Scriptable]
        [Flags, SuppressMessage("ReSharper", "InconsistentNaming")]
        public enum MeasurementStatusRegisterFlags
        {
            [System.ComponentModel.Description("No error")]
            None = 0,

            [System.ComponentModel.Description("Reading overflow")]
            ReadingOverflow = 1,

            [System.ComponentModel.Description("Interlock")]
            Interlock = 2,

            [System.ComponentModel.Description("Over temperature")]
            OverTemperature = 4,

            [System.ComponentModel.Description("Compliance")]
            Compliance = 8,

            [System.ComponentModel.Description("Reading available")]
            ReadingAvailable = 16,

            [System.ComponentModel.Description("Trace notify")]
            TraceNotify = 32,

            [System.ComponentModel.Description("Buffer available")]
            BufferAvailable = 64,

            [System.ComponentModel.Description("Buffer half full")]
            BufferHalfFull = 128,

            [System.ComponentModel.Description("Buffer full")]
            BufferFull = 256,

            [System.ComponentModel.Description("Buffer quarter full")]
            BufferQuarterFull = 512,

            [System.ComponentModel.Description("Buffer 3/4 full")]
            BufferThreeQuartersFull = 1024
        }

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

                // The measurement condition register is cast to the flags enum bit for bit, so
                // bits without a named member still survive in the value.
                return (MeasurementStatusRegisterFlags)Query<int>("STATus:MEASurement:CONDition?");
            }
        }

        [Scriptable]
        public bool AutoRangeEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return SimulatorBase.AutoRangeEnabled;
                }

                return ScpiUtilities.FromScpi(Query("SOURce:CURRent:RANGe:AUTO?"));
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    SimulatorBase.AutoRangeEnabled = value;
                }
                else
                {
                    var scpiValue = ScpiUtilities.ToScpi(value);
                    Write("SOURce:CURRent:RANGe:AUTO " + scpiValue);
                }

                // The change notification is raised in both the simulated and the instrument path.
                RaisePropertyChanged(nameof(AutoRangeEnabled));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [connected].
        /// </summary>
        /// <value>
        /// <c>true</c> if [connected]; otherwise, <c>false</c>.
        /// </value>
        public override bool Connected
        {
            get { return base.Connected; }

            set
            {
                // Assigning the current value again does nothing, so settings are not re-applied
                // and the timer is not restarted.
                if (Connected == value)
                {
                    return;
                }

                // The timer stops before the connection state changes, so no tick can query the
                // instrument partway through the transition.
                StopDataChannelUpdates();
                base.Connected = value;

                if (value)
                {
                    if (IsSimulated)
                    {
                        // The simulator is created only after base.Connected is set and before
                        // ApplySettings, so the settings are written into the new simulator.
                        SimulatorBase = simulatorFactory(Ke622XSettingsBase);
                    }

                    Log("Connected", PrisaDex.MLInfrastructure.Enums.Category.Info);
                    // ApplySettings goes through property setters that call ThrowIfNotConnected,
                    // so it must run after base.Connected has been set to true.
                    ApplySettings();
                    OnConnectedComplete();
                    // Updates restart only after settings are applied and completion is signaled,
                    // so the first tick reads the configured state.
                    StartDataChannelUpdates();
                }
                else
                {
                    Log("Disconnected", PrisaDex.MLInfrastructure.Enums.Category.Info);
                    // Channels are marked inactive before the simulator is cleared, and the timer
                    // is left stopped.
                    SetDataChannelsInactive();
                    SimulatorBase = null;
                }
            }
        }

        public DataChannel CurrentRangeDataChannel { get; private set; }

        [Scriptable]
        public bool IsCurrentSource => true;

        [Scriptable]
        public bool IsVoltageSource => false;

        [Scriptable]
        public bool LowToEarthGround
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return SimulatorBase.LowToEarthGround;
                }
                else
                {
                    return ScpiUtilities.FromScpi(Query("OUTPut:LTEarth?"));
                }
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    SimulatorBase.LowToEarthGround = value;
                }
                else
                {
                    var scpiValue = ScpiUtilities.ToScpi(value);
                    Write("OUTPut:LTEarth " + scpiValue);
                }

                RaisePropertyChanged(nameof(LowToEarthGround));
            }
        }

        /// <summary>
        /// Maximum source current in amperes: 105e-3 is 105 mA.
        /// </summary>
        [Scriptable]
        public double MaxCurrent => 105e-3;

        /// <summary>
        /// The voltage limit comes from the settings type's static limit, not from the instrument.
        /// </summary>
        [Scriptable]
        public double MaxVoltage => Ke622XSettingsBase.MaxVoltageLimit;

        [Scriptable]
        public bool OutputEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return SimulatorBase.OutputEnabled;
                }
                else
                {
                    // Non-simulated reads go through the virtual GetOutputResponse, so a derived
                    // driver can change which command reports output state.
                    return GetOutputResponse();
                }
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    SimulatorBase.OutputEnabled = value;
                }
                else
                {
                    SetOutput(value);
                }

                RaisePropertyChanged(nameof(OutputEnabled));
            }
        }

        [Scriptable]
        public double Range
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return SimulatorBase.Range;
                }

                // Range in amperes is parsed from the instrument's reply as a double.
                return Query<double>($"SOURce:CURRent:RANGe?");
            }

            // The setter raises no property change. It pushes the new value straight into the
            // current-range data channel, so the monitor shows it before the next tick.
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    SimulatorBase.Range = value;
                    CurrentRangeDataChannel.UpdateCurrentValue(value);
                }
                else
                {
                    // Invariant formatting keeps '.' as the decimal separator whatever the
                    // culture. For example, 0.001 is sent as "SOURce:CURRent:RANGe 0.001".
                    Write(FormattableString.Invariant($"SOURce:CURRent:RANGe {value}"));
                    CurrentRangeDataChannel.UpdateCurrentValue(value);
                }
            }
        }

        public Ke622XSimulatorBase SimulatorBase { get; private set; }

        [Scriptable]
        public SourceMode SourceMode
        {
            // This driver only sources current, so the mode is fixed and any attempt to change it
            // throws InvalidOperationException.
            get
            {
                return SourceMode.Current;
            }

            set
            {
                throw new InvalidOperationException();
            }
        }

        [Scriptable]
        public TriaxInnerShield TriaxInnerShield
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return SimulatorBase.TriaxInnerShield;
                }

                // The reply is upper-cased so the match ignores case. Only the short forms OLOW
                // and GUAR are recognized, and any other reply throws NotSupportedException.
                var response = Query("OUTPut:ISHield?").ToUpperInvariant();

                switch (response)
                {
                    case "OLOW":
                        return TriaxInnerShield.Olow;

                    case "GUAR":
                        return TriaxInnerShield.Guarded;

                    default:
                        throw new NotSupportedException("Unexpected response to OUTPut:IShield? of '" + response + "'");
                }
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    SimulatorBase.TriaxInnerShield = value;
                }
                else
                {
                    // Every value other than Guarded is written as OLOW.
                    var scpiValue = value == TriaxInnerShield.Guarded ? "GUARd" : "OLOW";
                    Write("OUTPut:ISHield " + scpiValue);
                }

                RaisePropertyChanged(nameof(TriaxInnerShield));
            }
        }

        /// <summary>
        /// Voltage output members are not available on this current source, and both accessors
        /// throw.
        /// </summary>
        [Scriptable]
        public double VoltageAmplitude
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        [Scriptable]
        public double VoltageCompliance
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return SimulatorBase.VoltageCompliance;
                }

                // Voltage compliance is read through the current-source compliance command,
                // because compliance here limits voltage while sourcing current.
                return Query<double>($"SOURce:CURRent:COMPliance?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    SimulatorBase.VoltageCompliance = value;
                }
                else
                {
                    Write(FormattableString.Invariant($"SOURce:CURRent:COMPliance {value}"));
                }

                RaisePropertyChanged(nameof(VoltageCompliance));
            }
        }

        [Scriptable]
        public double VoltageDcOffset
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The compliance members are fixed stubs: InCompliance is always false, ComplianceLimit
        /// reads 0, DisableOnCompliance reads false, and their setters ignore the value.
        /// </summary>
        [Scriptable]
        public bool InCompliance => false;

        [Scriptable]
        public double ComplianceLimit
        {
            get { return 0; }
            set { return; }
        }

        [Scriptable]
        public bool DisableOnCompliance
        {
            get { return false; }
            set { return; }
        }

        protected IDataFeedEngine DataFeedEngine { get; }

        /// <summary>
        /// Settings is cast on every access, so settings of any other type throw
        /// InvalidCastException here.
        /// </summary>
        private Ke622XSettingsBase Ke622XSettingsBase => (Ke622XSettingsBase)Settings;

        public override InstrumentFinishOperation GetFinishOperation()
        {
            // The description is built from the current settings when this method is called, and
            // DoFinishOperations from the derived class does the actual work.
            return new InstrumentFinishOperation(GetFinishOperationDescription(), DoFinishOperations)
            {
                InstrumentName = Name,
                IsEnabled = true
            };
        }

        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
        }

        public override void CancelLongRunningProcesses()
        {
            // Null-conditional, so nothing happens when no token source exists.
            cancellationTokenSource?.Cancel();
        }

        public override MCSPlatformCommon.Settings.DeviceSettings GetDefaultSettings() => settingsFactory();

        public override void Initialize()
        {
        }

        [Scriptable]
        public override string Query(string query)
        {
            // Query, Read and Write each check the connection first, so calls on a disconnected
            // driver throw before reaching the communicator.
            ThrowIfNotConnected();

            return base.Query(query);
        }

        [Scriptable]
        public override string Read()
        {
            ThrowIfNotConnected();

            return base.Read();
        }

        [Scriptable]
        public void Voltage(double voltageInVolts)
        {
            throw new NotSupportedException();
        }

        [Scriptable]
        public void Voltage(double voltageInVolts, double frequencyInHz, double dcOffsetInVolts, double phaseInDegrees)
        {
            throw new NotSupportedException();
        }

        public virtual bool GetOutputResponse()
        {
            // The reply to the output state query is converted to a bool by
            // ScpiUtilities.FromScpi.
            return ScpiUtilities.FromScpi(Query("OUTPut:STATe?"));
        }

        public virtual void SetOutput(bool value)
        {
            // The bool is converted to its SCPI form and appended to the OUTPut:STATe command.
            var scpiValue = ScpiUtilities.ToScpi(value);
            Write("OUTPut:STATe " + scpiValue);
        }

        [Scriptable]
        public override void Write(string command)
        {
            ThrowIfNotConnected();

            base.Write(command);
        }

        /// <summary>
        /// The output is always switched off first, so later changes happen with the source
        /// disabled. Each remaining setting is written only when its Apply flag is set, in the
        /// order shown: range, auto-range, compliance, inner shield, low-to-earth.
        /// </summary>
        protected virtual void ApplySettings()
        {
            OutputEnabled = false;

            if (Ke622XSettingsBase.ApplyRange)
            {
                // Range is written before the auto-range flag, so when both are applied the
                // auto-range setting is the last one sent.
                Range = Ke622XSettingsBase.Range;
            }

            if (Ke622XSettingsBase.ApplyAutoRangeEnabled)
            {
                AutoRangeEnabled = Ke622XSettingsBase.AutoRangeEnabled;
            }

            if (Ke622XSettingsBase.ApplyVoltageCompliance)
            {
                VoltageCompliance = Ke622XSettingsBase.VoltageCompliance;
            }

            if (Ke622XSettingsBase.ApplyTriaxInnerShield)
            {
                TriaxInnerShield = Ke622XSettingsBase.TriaxInnerShield;
            }

            if (Ke622XSettingsBase.ApplyLowToEarthGround)
            {
                LowToEarthGround = Ke622XSettingsBase.LowToEarthGround;
            }
        }

        /// <summary>
        /// Creates the current-range channel and registers every channel in DataChannels with the
        /// feed engine. Dictionary.Add throws on a duplicate name, so a second call on the same
        /// instance throws.
        /// </summary>
        protected virtual void InstantiateDataChannels()
        {
            CurrentRangeDataChannel = new DataChannel(Name, CurrentRangeDataChannelName, "Current range", PrisaDex.MLInfrastructure.Types.DataType.Double, DataChannelRefreshInterval);
            DataChannels.Add(CurrentRangeDataChannel.ChannelName, CurrentRangeDataChannel);

            DataFeedEngine.AddRange(DataChannels.Values);
        }

        protected virtual void OnDisconnectionComplete()
        {
            // Raised with empty arguments by DisconnectCallback once refreshes have settled.
            DisconnectionComplete?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void RefreshDataChannelValues()
        {
            if (!Connected)
            {
                return;
            }
            
            if (DataChannels == null)
            {
                return;
            }

            // Reading Range queries the instrument or the simulator, so each tick makes one round
            // trip for the range channel.
            CurrentRangeDataChannel.UpdateCurrentValue(Range);
        }

        protected virtual void RefreshPropertyValues()
        {
            if (!Connected)
            {
                return;
            }

            // Raising these notifications makes bound readers fetch OutputEnabled and
            // AutoRangeEnabled again, and each read is another query when the driver is not
            // simulated.
            RaisePropertyChanged(nameof(OutputEnabled));
            RaisePropertyChanged(nameof(AutoRangeEnabled));
        }

        protected abstract void DoFinishOperations(CancellationToken cancellationToken);

        private string GetFinishOperationDescription()
        {
            // Builds a comma-joined summary of the enabled finish steps. With output disabled at
            // finish and an amplitude of 0.001, it gives "Disable output, Go to 0.001 A". With
            // neither step enabled it gives "No change to instrument".
            string finishOperationDescription = string.Empty;

            if (Ke622XSettingsBase.ApplyOutputEnabledAtFinish)
            {
                finishOperationDescription += Ke622XSettingsBase.OutputEnabledAtFinish ? "Enable output" : "Disable output";
            }

            if (Ke622XSettingsBase.ApplyCurrentAmplitudeAtFinish)
            {
                // The separator is added only when an earlier part exists, so the text never
                // starts with a comma.
                if (!string.IsNullOrEmpty(finishOperationDescription))
                {
                    finishOperationDescription += ", ";
                }
                finishOperationDescription += $"Go to {Ke622XSettingsBase.CurrentAmplitudeAtFinish} A";
            }

            if (string.IsNullOrEmpty(finishOperationDescription))
            {
                finishOperationDescription = "No change to instrument";
            }
            return finishOperationDescription;
        }

        private void DataChannelTimer_Tick(object sender, EventArgs e)
        {
            // prevent timer from being reentrant
            if (!refreshResetEvent.IsSet)
            {
                return;
            }

            // Resetting marks a refresh as in progress, so overlapping ticks return early and a
            // disconnect waits.
            refreshResetEvent.Reset();

            try
            {
                if (!Connected)
                {
                    // Returning here still runs the finally block, so the event is signaled again.
                    return;
                }

                RefreshDataChannelValues();
                RefreshPropertyValues();
            }
            catch (Exception ex)
            {
                // Errors are reported to the monitor pane and not rethrown, so one failed refresh
                // does not stop later ticks.
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "KI622X error updating data channels");
            }
            finally
            {
                // Signaling in finally guarantees the event is set again after a refresh, whether
                // it succeeded or threw.
                refreshResetEvent.Set();
            }
        }

        /// <summary>
        /// Waits up to DataChannelRefreshInterval (2000 ms) for a running refresh. The wait result
        /// is ignored, so after a timeout the disconnection still completes.
        /// </summary>
        private void DisconnectCallback()
        {
            // Wait until data channels are done being updated
            refreshResetEvent.Wait(DataChannelRefreshInterval);

            // The disconnect callback must call OnDisconnectionComplete
            OnDisconnectionComplete();
        }

        private void Log(string message, PrisaDex.MLInfrastructure.Enums.Category category)
        {
            // Messages take the form "DriverName (Name):  message" and are always logged with
            // Priority.None.
            logger.Log($"{DriverName} ({Name}):  {message}", category, PrisaDex.MLInfrastructure.Enums.Priority.None);
        }

        private void StartDataChannelUpdates()
        {
            // The timer lives on the monitor pane template, so these calls throw if no template
            // has been assigned.
            this.monitorPaneTemplate.RefreshTimer.Start();
        }

        private void StopDataChannelUpdates()
        {
            this.monitorPaneTemplate.RefreshTimer.Stop();
        }
    }
}
