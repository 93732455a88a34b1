/*
 * Controls a Keithley 2182 nanovoltmeter by sending SCPI text through the base communicator, or
 * through a Ke2182Simulator and simulator settings when the driver is simulated. AddToMonitorPane
 * has to run before Connected is set, because it creates the monitor pane template whose refresh
 * timer the Connected setter stops and starts, and the data channels that Range and the refresh
 * path write to. Connecting stops that timer, builds the simulator if needed, pushes the stored
 * settings, and then restarts the timer. On each tick the driver polls range, auto-range state,
 * the latest reading and the measurement event register, and feeds them into two data channels.
 * One ManualResetEventSlim keeps ticks from overlapping and lets the disconnect callback wait for
 * a refresh that is still running.
 */
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.Models;
using PrisaDex.ViewModels;
using PrisaDex.Views;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Threading;
using static MCSPlatformCommon.Drivers.ScpiUtilities;

namespace PrisaDex
{
    [Scriptable]
    public sealed class Ke2182Driver : InstrumentDriverBase, IMeter
    {
        #region Constants

        /// <summary>
        /// These two names are the keys in DataChannels and the channel names handed to the data
        /// feed engine.
        /// </summary>
        public const string MeasurementDataChannelName = "Measurement";
        public const string MeasurementRangeDataChannelName = "MeasurementRange";
        public const string ReadErrorMessage = "Read response was not formatted correctly.  The instrument may not be in single measurement mode.";
        public const string HelpTarget = "Ke2182DriverModule";
        /// <summary>
        /// The reply is an integer that is cast straight to MeasurementStatusRegisterFlags, both
        /// here and in the compound poll in UpdateStatus.
        /// </summary>
        public const string MeasurementStatusQuery = "STATus:MEASurement:EVENt?";
        /// <summary>
        /// Each of these SCPI headers is sent as a set command with a value appended, and as a
        /// query with "?" appended. The query form is also the key used in SimulatedCommands.
        /// </summary>
        public const string NplcScpi = "SENSe1:VOLTage:NPLCycles";
        public const string DisplayDigitsScpi = "SENSe1:VOLTage:DIGits";
        public const string RangeScpi = "SENSe1:VOLTage:RANGe";
        public const string AutoRangeScpi = "SENSe:VOLTage:RANGe:AUTO";
        private const string NotSupportedMessage = "This function is not supported on the KI 2182.";
        /// <summary>
        /// The same 500 ms is the refresh timer interval, each data channel's interval, and the
        /// longest time DisconnectCallback waits for a refresh to finish.
        /// </summary>
        private const int DataChannelRefreshInterval = 500;

        #endregion Constants

        #region Fields

        private readonly ILoggerFacade logger;
        /// <summary>
        /// Set while no refresh is running. DataChannelTimer_Tick clears it for the length of one
        /// refresh, and DisconnectCallback waits on it.
        /// </summary>
        private readonly ManualResetEventSlim refreshResetEvent;
        private readonly Func<Ke2182Settings> settingsFactory;
        private readonly Func<Ke2182Settings, Ke2182Simulator> simulatorFactory;
        /// <summary>
        /// Holds the measurement register last read by MeasurementStatus or UpdateStatus. Overload
        /// reads this value and does not query the instrument again.
        /// </summary>
        private Ke2182Driver.MeasurementStatusRegisterFlags lastMeasurementEventRegister;
        private bool lastMeasureAutoRange;
        /// <summary>
        /// Assigned only in AddToMonitorPane. StartDataChannelUpdates and StopDataChannelUpdates
        /// dereference it.
        /// </summary>
        private IMonitorPaneTemplate monitorPaneTemplate;
        private IUserPreferences userPreferences;

        #endregion Fields

        #region Constructors

        public Ke2182Driver(ICommunicator communicator, Func<Ke2182Settings> settingsFactory, Func<Ke2182Settings, Ke2182Simulator> simulatorFactory, IDataFeedEngine dataFeedEngine, ILoggerFacade logger, IUserPreferences userPreferences) : base(communicator)
        {
            this.settingsFactory = settingsFactory;
            this.simulatorFactory = simulatorFactory;
            DataFeedEngine = dataFeedEngine;
            this.logger = logger;
            DriverName = "KI2182";
            Description = "Keithley 2182 Nanovoltmeter";
            // The version string comes from this driver's own assembly.
            Version = Assembly.GetAssembly(GetType()).GetName().Version.ToString();
            DataChannels = new Dictionary<string, DataChannel>();
            // Created in the signalled state so that the first timer tick can run.
            refreshResetEvent = new ManualResetEventSlim(true);
            RegisterDisconnectCallback(DisconnectCallback, 750);
            // While this stays null, Abort and CancelLongRunningProcesses do nothing, because both
            // use the null-conditional call.
            CancellationTokenSource = null;
            this.userPreferences = userPreferences;
        }

        #endregion Constructors

        #region Events

        public event EventHandler DisconnectionComplete;

        #endregion Events

        #region Enums

        /// <summary>
        /// Because this is a Flags enum, a raw register value splits into its bits; for example, 33
        /// reads as Overflow | ReadingAvailable. Bit value 64 has no named member, so it shows only
        /// as a number.
        /// </summary>
        [Scriptable]
        [Flags]
        public enum MeasurementStatusRegisterFlags
        {
            [Description("No error")]
            None = 0,
            [Description("Overflow")]
            Overflow = 1,
            [Description("Low limit 1")]
            LowLimit1 = 2,
            [Description("High limit 1")]
            HighLimit1 = 4,
            [Description("Low limit 2")]
            LowLimit2 = 8,
            [Description("High limit 2")]
            HighLimit2 = 16,
            [Description("Reading available")]
            ReadingAvailable = 32,
            [Description("Buffer available")]
            BufferAvailable = 128,
            [Description("Buffer half full")]
            BufferHalfFull = 256,
            [Description("Buffer full")]
            BufferFull = 512,
        }

        #endregion Enums

        #region Properties

        public StatusRegister Status
        {
            get
            {
                ThrowIfNotConnected();
                // The *STB? status byte is cast to StatusRegister. This getter has no separate
                // simulation branch.
                return (StatusRegister) Query<int>("*STB?");
            }
        }

        [Scriptable]
        public MeasurementStatusRegisterFlags MeasurementStatus
        {
            get
            {
                ThrowIfNotConnected();
                // In simulation this returns None and leaves LastMeasurementEventRegister
                // unchanged.
                if (IsSimulated)
                {
                    return MeasurementStatusRegisterFlags.None;
                }
                MeasurementStatusRegisterFlags result = Query<MeasurementStatusRegisterFlags>(MeasurementStatusQuery);
                LastMeasurementEventRegister = result;
                return result;
            }
        }

        public override string DriverName { get; }

        public override string FriendlyName => "Keithley 2182";

        public override bool Connected
        {
            get => base.Connected;
            set
            {
                // Setting the current value again returns at once, so the timer is not stopped and
                // restarted for nothing.
                if (Connected == value)
                {
                    return;
                }
                // always stop, since we're either disconnecting or connecting, and if connecting, we want to call ApplySettings while the
                // refresh is stopped
                StopDataChannelUpdates();
                base.Connected = value;
                if (value)
                {
                    if (IsSimulated)
                    {
                        // The simulator must exist before ApplySettings runs, because the
                        // simulated branches of Range and MeasureAutoRangeEnabled write into it.
                        Simulator = simulatorFactory(Ke2182Settings);
                    }
                    Log("Connected", Category.Notice);
                    ApplySettings();
                    OnConnectedComplete();
                    // restart the refreshers if connected
                    StartDataChannelUpdates();
                }
                else
                {
                    Log("Disconnected", Category.Notice);
                    // After a disconnect the channels are marked inactive and the simulator is
                    // dropped, so the next simulated connect builds a new one from the current
                    // settings.
                    SetDataChannelsInactive();
                    Simulator = null;
                }
            }
        }

        public Ke2182Settings Ke2182Settings => (Ke2182Settings) Settings;

        public Ke2182Simulator Simulator { get; private set; }

        [Scriptable]
        public MeasureMode MeasureMode
        {
            // Only Voltage is accepted. Setting Voltage changes nothing, and any other mode
            // throws.
            get => MeasureMode.Voltage;
            set
            {
                if (value != MeasureMode.Voltage)
                {
                    throw new NotSupportedException(NotSupportedMessage);
                }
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
                    return Simulator.MeasureVoltageRange;
                }
                return Query<double>("SENSe1:VOLTage:RANGe?");
            }
            set
            {
                ThrowIfNotConnected();
                // The range channel is updated before the write, so it shows the requested value
                // even if the write then throws. This property needs the channels that
                // AddToMonitorPane creates.
                MeasurementRangeDataChannel.UpdateCurrentValue(value);
                if (IsSimulated)
                {
                    Simulator.MeasureVoltageRange = value;
                }
                else
                {
                    // FormattableString.Invariant keeps the decimal point as '.', so 0.1 is sent
                    // as "0.1" whatever the current culture is.
                    Write(FormattableString.Invariant($"{RangeScpi} {value}"));
                }
                RaisePropertyChanged(nameof(Range));
            }
        }

        [Scriptable]
        public bool MeasureAutoRangeEnabled
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.MeasureVoltageAutoRangeEnabled;
                }
                // FromScpi and ToScpi come from the static ScpiUtilities import. They convert
                // between bool and SCPI reply text.
                return FromScpi(Query(AutoRangeScpi + "?"));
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
                    string valueText = ToScpi(value);
                    Write($"{AutoRangeScpi} {valueText}");
                }
                RaisePropertyChanged(nameof(MeasureAutoRangeEnabled));
            }
        }

        /// <summary>
        /// Resolution and the four properties after it throw NotSupportedException on every get and
        /// set.
        /// </summary>
        [Scriptable]
        public double Resolution
        {
            get => throw new NotSupportedException(NotSupportedMessage);
            set => throw new NotSupportedException(NotSupportedMessage);
        }

        [Scriptable]
        public double AcFrequencyMax
        {
            get => throw new NotSupportedException(NotSupportedMessage);
            set => throw new NotSupportedException(NotSupportedMessage);
        }

        [Scriptable]
        public double AcFrequencyMin
        {
            get => throw new NotSupportedException(NotSupportedMessage);
            set => throw new NotSupportedException(NotSupportedMessage);
        }

        [Scriptable]
        public double FrequencyVoltageRange
        {
            get => throw new NotSupportedException(NotSupportedMessage);
            set => throw new NotSupportedException(NotSupportedMessage);
        }

        [Scriptable]
        public double ApertureTime
        {
            get => throw new NotSupportedException(NotSupportedMessage);
            set => throw new NotSupportedException(NotSupportedMessage);
        }

        [Scriptable]
        public bool SupportsCurrentMeasurements => false;

        [Scriptable]
        public bool SupportsVoltageMeasurements => true;

        [Scriptable]
        public bool SupportsResistanceMeasurements => false;

        [Scriptable]
        public MeasureFunction MeasureFunction
        {
            get => MeasureFunction.Voltage;
            set
            {
                // Only Current and Resistance are rejected. For example, Current gives "cannot
                // measure current". Other values are accepted without effect, and the getter keeps
                // returning Voltage.
                if (value == MeasureFunction.Current || value == MeasureFunction.Resistance)
                {
                    throw new NotSupportedException($"The Keithley 2182 cannot measure {value.ToString().ToLowerInvariant()}.");
                }
            }
        }

        [Scriptable]
        public double SettleTimeout { get; set; }

        [Scriptable]
        public bool IsSettling => false;

        /// <summary>
        /// The result depends on the cached register, so it is only as recent as the last
        /// MeasurementStatus read or refresh poll.
        /// </summary>
        [Scriptable]
        public bool Overload => (LastMeasurementEventRegister & MeasurementStatusRegisterFlags.Overflow) != 0;

        [Scriptable]
        public double IntegrationNplc
        {
            get
            {
                ThrowIfNotConnected();
                return Query<double>(NplcScpi + "?");
            }

            set
            {
                ThrowIfNotConnected();
                // Both bounds are inclusive: a value equal to MinNplc or MaxNplc is accepted.
                if (value < Ke2182Settings.MinNplc || value > Ke2182Settings.MaxNplc)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), $"The Nplc must be between {Ke2182Settings.MinNplc} and {Ke2182Settings.MaxNplc} power line cycles");
                }
                if (IsSimulated)
                {
                    // In simulation the value is stored, in invariant culture, as the reply text
                    // under the NPLC query key of SimulatedCommands. Nothing is sent.
                    SimulatorSettings.SimulatedCommands[NplcScpi + "?"] = value.ToString(CultureInfo.InvariantCulture);
                    return;
                }
                // Appending *OPC? and using Query makes the call wait for the instrument to report
                // that the operation has completed, instead of returning right after the write.
                string command = FormattableString.Invariant($"{NplcScpi} {value};*OPC?");
                Query(command);
            }
        }

        [Scriptable]
        public int DisplayDigits
        {
            get
            {
                ThrowIfNotConnected();
                return Query<int>(DisplayDigitsScpi + "?");
            }

            set
            {
                ThrowIfNotConnected();
                // The range check is inclusive at both ends, the same as for IntegrationNplc.
                if ((value < Ke2182Settings.MinDisplayDigits) || (value > Ke2182Settings.MaxDisplayDigits))
                {
                    throw new ArgumentOutOfRangeException(nameof(value), $"The number of display digits must be between {Ke2182Settings.MinDisplayDigits} and {Ke2182Settings.MaxDisplayDigits} digits.");
                }
                if (IsSimulated)
                {
                    SimulatorSettings.SimulatedCommands[DisplayDigitsScpi + "?"] = value.ToString();
                    return;
                }
                string command = $"{DisplayDigitsScpi} {value};*OPC?";
                Query(command);
            }
        }

        public Ke2182Driver.MeasurementStatusRegisterFlags LastMeasurementEventRegister
        {
            get => lastMeasurementEventRegister;
            set => SetProperty(ref lastMeasurementEventRegister, value);
        }

        /// <summary>
        /// Within this class, the refresh path in UpdateStatus is the only place that sets this.
        /// </summary>
        public bool LastMeasureAutoRangeEnabled
        {
            get => lastMeasureAutoRange;
            set => SetProperty(ref lastMeasureAutoRange, value);
        }

        public DataChannel MeasurementDataChannel { get; private set; }

        public DataChannel MeasurementRangeDataChannel { get; private set; }

        private CancellationTokenSource CancellationTokenSource { get; set; }

        private IDataFeedEngine DataFeedEngine { get; }

        /// <summary>
        /// The simulator settings are taken as the first entry of Settings.Interfaces and cast to
        /// that type.
        /// </summary>
        private SimulatorSettings SimulatorSettings => (SimulatorSettings) Settings.Interfaces[0];

        #endregion Properties

        #region Methods

        /// <summary>
        /// Configure and AcConfigureBandwidth always throw NotSupportedException.
        /// </summary>
        [Scriptable]
        public void Configure(MeasureMode mode, double range, double resolution)
        {
            throw new NotSupportedException();
        }

        [Scriptable]
        public void AcConfigureBandwidth(double minFreq, double maxFreq)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This sends nothing. ApplySettings has already turned continuous initiation on.
        /// </summary>
        [Scriptable]
        public void Initiate()
        {
        }

        [Scriptable]
        public double Fetch(double timeoutInMs)
        {
            ThrowIfNotConnected();

            if (IsSimulated)
            {
                // timeoutInMs is used only by the simulator. The instrument query ignores it.
                return Simulator.Read(timeoutInMs);
            }
            else // if it is not simulating it is an instrument.
            {
                // Fetch asks for DATA:FRESH?, while the monitor poll in UpdateStatus uses
                // DATA:LATest?.
                return Query<double>(":SENSe1:DATA:FRESH?");
            }
        }

        [Scriptable]
        public double Read(double timeoutInMs)
        {
            ThrowIfNotConnected();
            if (IsSimulated)
            {
                return Simulator.Read(timeoutInMs);
            }
            // Continuous initiation is switched off for the READ? and back on within the same
            // command string, so there is one reply to parse as a double.
            return Query<double>(":INITiate:CONTinuous OFF;:READ?;:INITiate:CONTinuous ON");
        }

        [Scriptable]
        public void Abort()
        {
            // cancel any long running processes.  This needs to be done separately from the CancelLongRunningProcesses, because that gets called
            // from a driver timer and this is a method that has a cancellationToken.
            CancellationTokenSource?.Cancel();
        }

        public override void Initialize()
        {
            // no implementation
        }

        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            // add the status section
            var templateId = templateService.AddTemplate(this);
            monitorPaneTemplate = templateService.GetTemplate(templateId);
            InstantiateDataChannels();
            Ke2182DriverMonitorViewModel viewModel = new Ke2182DriverMonitorViewModel(this, monitorPaneTemplate, userPreferences);
            Ke2182DriverMonitor ke2182DriverMonitor = new Ke2182DriverMonitor(viewModel);
            monitorPaneTemplate.Header = $"Keithley 2182 Nanovoltmeter (\"{Name}\")";
            monitorPaneTemplate.EmbeddedView = ke2182DriverMonitor;
            monitorPaneTemplate.ValueVisible = true;
            monitorPaneTemplate.StatusVisible = true;
            monitorPaneTemplate.ConnectionSwitchEnabled = true;
            monitorPaneTemplate.RefreshTimer.Interval = TimeSpan.FromMilliseconds(DataChannelRefreshInterval);
            // The tick handler is attached here, but the timer only starts when Connected becomes
            // true.
            monitorPaneTemplate.RefreshTimer.Tick += DataChannelTimer_Tick;
        }

        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
            // no implementation
        }

        public override void CancelLongRunningProcesses()
        {
            CancellationTokenSource?.Cancel();
        }

        public override DeviceSettings GetDefaultSettings()
        {
            // Each call asks the factory for a settings object.
            return settingsFactory();
        }

        private void ApplySettings()
        {
            if (!IsSimulated)
            {
                // On a real instrument this aborts any measurement, clears the error queue,
                // selects channel 1 DC voltage with one sample per trigger, and turns continuous
                // initiation on. All of this happens before any optional setting is applied.
                Write(":ABORt");
                Write("SYSTem:CLEar");
                Write(":SENSe:CHANnel 1;:SENSe1:FUNCtion 'VOLTage:DC';:SAMPle:COUNt 1");
                Write("INITiate:CONTinuous ON");
            }
            // The optional settings go through the public setters, so range validation and the
            // simulated branches apply here just as they do for scripted calls.
            if (Ke2182Settings.ApplyNplCycles)
            {
                IntegrationNplc = Ke2182Settings.NplCycles;
            }
            if (Ke2182Settings.ApplyDisplayDigits)
            {
                DisplayDigits = Ke2182Settings.DisplayDigits;
            }
            if (Ke2182Settings.ApplyMeasureVoltageRange)
            {
                // When auto-range is enabled in the settings, only auto-range is written.
                // Otherwise only the fixed range is written.
                if (Ke2182Settings.MeasureVoltageAutoRangeEnabled)
                {
                    MeasureAutoRangeEnabled = Ke2182Settings.MeasureVoltageAutoRangeEnabled;
                }
                else
                {
                    Range = Ke2182Settings.MeasureVoltageRange;
                }
            }
        }

        private void OnDisconnectionComplete()
        {
            DisconnectionComplete?.Invoke(this, EventArgs.Empty);
        }

        private void RefreshDataChannelValues()
        {
            if (!Connected)
            {
                return;
            }
            // If the driver is disconnected, or there is no channel dictionary, the method returns
            // before any query is sent.
            if (DataChannels == null)
            {
                return;
            }
            // refresh the data channels
            if (!UpdateStatus(out double range, out double voltage))
            {
                // When the poll fails, the channels keep their previous values.
                return;
            }
            MeasurementRangeDataChannel.UpdateCurrentValue(range);
            MeasurementDataChannel.UpdateCurrentValue(voltage);
        }

        private bool UpdateStatus(out double range, out double voltage)
        {
            if (IsSimulated)
            {
                // The simulated path builds the same results from the public members. Read(0)
                // passes a zero timeout to the simulator.
                range = Range;
                voltage = Read(0);
                LastMeasureAutoRangeEnabled = MeasureAutoRangeEnabled;
                LastMeasurementEventRegister = MeasurementStatus;
                return true;
            }
            // to minimize communication, get all the status elements altogether
            string command = $":{RangeScpi}?;:{AutoRangeScpi}?;:SENSe1:DATA:LATest?;:{MeasurementStatusQuery}";
            string[] resultElements = Query(command).Split(';');
            // Any reply that does not have exactly four fields is logged, gives NaN outputs and
            // returns false. A field that fails to parse instead throws to the tick handler.
            if (resultElements.Length != 4)
            {
                logger.Log("Ke2182 driver update status returned unexpected results", Category.Exception, Priority.None);
                range = double.NaN;
                voltage = double.NaN;
                return false;
            }
            range = double.Parse(resultElements[0], CultureInfo.InvariantCulture);
            LastMeasureAutoRangeEnabled = FromScpi(resultElements[1]);
            voltage = double.Parse(resultElements[2], CultureInfo.InvariantCulture);
            LastMeasurementEventRegister = (MeasurementStatusRegisterFlags)int.Parse(resultElements[3]);
            return true;
        }

        private void InstantiateDataChannels()
        {
            // The measurement channel is marked as the default channel. Both channels are keyed by
            // their ChannelName.
            MeasurementDataChannel = new DataChannel(Name, MeasurementDataChannelName, MeasurementDataChannelName, DataType.Double, DataChannelRefreshInterval)
            {
                IsDefault = true
            };
            DataChannels.Add(MeasurementDataChannel.ChannelName, MeasurementDataChannel);

            MeasurementRangeDataChannel = new DataChannel(Name, MeasurementRangeDataChannelName, "Measurement range", DataType.Double, DataChannelRefreshInterval);
            DataChannels.Add(MeasurementRangeDataChannel.ChannelName, MeasurementRangeDataChannel);

            // Both channels are registered with the data feed engine in a single AddRange call.
            DataFeedEngine.AddRange(DataChannels.Values);
        }

        private void DisconnectCallback()
        {
            // wait for the current refresh to complete, or at most, the data channel refresh interval
            refreshResetEvent.Wait(DataChannelRefreshInterval);
            OnDisconnectionComplete();
        }

        private void Log(string message, Category category)
        {
            // Messages are prefixed with the driver name and the instance name, for example
            // "KI2182 ({Name}):  Connected".
            logger.Log($"{DriverName} ({Name}):  {message}", category, Priority.None);
        }

        private void StartDataChannelUpdates()
        {
            monitorPaneTemplate.RefreshTimer.Start();
        }

        private void StopDataChannelUpdates()
        {
            monitorPaneTemplate.RefreshTimer.Stop();
        }

        private void FixOutputQueue()
        {
            // The identity query acts as a marker. Replies left over from an earlier command are
            // read and discarded until a reply beginning with "KEITHLEY" arrives.
            Write("*IDN?");
            // read responses back until one is from the instrument.  Otherwise, we're out of sync
            string response;
            do
            {
                response = Read();
            } while (!response.StartsWith("KEITHLEY"));
        }

        private void DataChannelTimer_Tick(object sender, EventArgs e)
        {
            // If the previous tick is still refreshing, the event is unset and this tick is
            // skipped, so polls never overlap.
            if (!refreshResetEvent.IsSet)
            {
                return;
            }
            // The event is reset before the try block, and the finally block sets it again on
            // every exit, including the early return when disconnected.
            refreshResetEvent.Reset();
            try
            {
                if (!Connected)
                {
                    return;
                }
                RefreshDataChannelValues();
            }

            // if the instrument is busy in a long-running process, don't hammer it and fill up the message queue.
            catch (InstrumentCommunicationException)
            {
            }
            // The purpose of this catch block is to handle cases where the driver dies while reading a data channel.
            catch (Exception ex)
            {
                // Any other failure is shown on the monitor pane, and then the output queue is
                // resynchronised so that the next compound poll does not parse a stale reply.
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex, "KI2182 error updating data channels");
                FixOutputQueue();
            }
            finally
            {
                refreshResetEvent.Set();
            }
        }

        #endregion Methods
    }
}
