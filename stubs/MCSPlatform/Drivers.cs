// Stand-in for the host MCSPlatform (PrisaDex), MCSPlatformCommon.Drivers: the driver base, SCPI helpers,
// driver enums, the monitor-pane template service and the driver registry, with only the members the modules call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;
using Newtonsoft.Json;
using PrisaDex.MLInfrastructure.Types;
using Prism.Mvvm;

namespace MCSPlatformCommon.Drivers
{
    public enum SourceMode { Voltage, Current, Level }

    public enum MeasureFunction { Voltage, Current, Resistance, None }

    public enum MeasureMode { Standard, Voltage }

    public enum SourceShape { Dc = 0, NotApplicable, Sine, Triangle, Square }

    public enum AcValueMode { Rms }

    public enum DriverCategory { SourceMeter, Generic, Stimulus, Source }

    public interface ISource { }

    public interface IMeter { }

    public interface IUtilityTemplateService { }

    public abstract class InstrumentDriverBase : BindableBase
    {
        private readonly ICommunicator communicator;
        private bool connected;
        private Action disconnectCallback;
        private string outputQueue;

        protected InstrumentDriverBase(ICommunicator communicator)
        {
            this.communicator = communicator;
        }

        public event EventHandler ConnectionComplete;

        public abstract string DriverName { get; }

        public abstract string FriendlyName { get; }

        public string Description { get; protected set; }

        public string Version { get; protected set; }

        public string Name => Settings?.Name ?? DriverName;

        public DeviceSettings Settings { get; set; }

        public Dictionary<string, DataChannel> DataChannels { get; protected set; }

        public bool IsSimulated => Settings != null && Settings.CurrentInterface == Settings.Interfaces[0].Name;

        public virtual IMonitorPaneTemplate MonitorPaneTemplate { get; protected set; }

        /// <summary> Opens (true) or closes (false) the link to the instrument; closing then runs the disconnect callback. </summary>
        public virtual bool Connected
        {
            get => connected;
            set
            {
                if (connected == value) return;
                if (!IsSimulated)
                {
                    if (value) communicator.Open(Settings.Interfaces.First(i => i.Name == Settings.CurrentInterface));
                    else communicator.Close();
                }
                connected = value;
                RaisePropertyChanged();
                if (!value) disconnectCallback?.Invoke();
            }
        }

        public abstract void Initialize();

        public abstract void AddToMonitorPane(IMonitorPaneTemplateService monitorPaneTemplateService);

        public abstract void AddToUtilities(IUtilityTemplateService utilityTemplateService);

        public abstract void CancelLongRunningProcesses();

        public abstract DeviceSettings GetDefaultSettings();

        public virtual InstrumentFinishOperation GetFinishOperation() => null;

        /// <summary> Sends a query; in simulation the reply comes from the simulator interface's reply table (none: empty). </summary>
        public virtual string Query(string command)
        {
            return IsSimulated ? SimulatedReply(command) : communicator.Query(command);
        }

        public T Query<T>(string command)
        {
            var reply = Query(command).Trim();
            if (typeof(T).IsEnum) return (T)Enum.ToObject(typeof(T), int.Parse(reply, NumberStyles.Integer, CultureInfo.InvariantCulture));
            return (T)Convert.ChangeType(reply, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary> Sends a command; in simulation a command that the reply table holds puts its reply in the output queue. </summary>
        public virtual void Write(string command)
        {
            if (!IsSimulated) communicator.Write(command);
            else outputQueue = SimulatedReply(command);
        }

        /// <summary> Reads the output queue; in simulation it holds the last written query's reply once (none: empty). </summary>
        public virtual string Read()
        {
            if (!IsSimulated) return communicator.Read();
            var reply = outputQueue ?? string.Empty;
            outputQueue = null;
            return reply;
        }

        private string SimulatedReply(string command)
        {
            var simulator = (SimulatorSettings)Settings.Interfaces[0];
            return simulator.SimulatedCommands != null && simulator.SimulatedCommands.TryGetValue(command, out var reply) ? reply : string.Empty;
        }

        protected void RegisterDisconnectCallback(Action callback, int timeoutMs) => disconnectCallback = callback;

        protected void OnConnectedComplete() => ConnectionComplete?.Invoke(this, EventArgs.Empty);

        protected void ThrowIfNotConnected()
        {
            if (!Connected) throw new InvalidOperationException($"{Name} is not connected.");
        }

        protected void SetDataChannelsInactive()
        {
            foreach (var channel in DataChannels?.Values ?? Enumerable.Empty<DataChannel>()) channel.IsActive = false;
        }

        protected void ClearDataChannelValues()
        {
            foreach (var channel in DataChannels?.Values ?? Enumerable.Empty<DataChannel>()) channel.UpdateCurrentValue(null);
        }
    }

    public static class ScpiUtilities
    {
        [Flags]
        public enum StatusRegister { None = 0 }

        public static bool FromScpi(string response)
        {
            var value = response?.Trim().ToUpperInvariant();
            return value == "1" || value == "ON";
        }

        public static string ToScpi(bool value) => value ? "ON" : "OFF";

        public static string ToVb(bool value) => value ? "True" : "False";
    }

    public static class ScpiExtensions
    {
        private static readonly Dictionary<SourceShape, string> ShapeMnemonics = new Dictionary<SourceShape, string>
        {
            [SourceShape.Sine] = "SIN",
            [SourceShape.Square] = "SQU",
            [SourceShape.Triangle] = "RAMP"
        };

        public static bool FromScpi(this string response) => ScpiUtilities.FromScpi(response);

        public static T FromScpi<T>(this string response) where T : Enum =>
            (T)(object)ShapeMnemonics.First(pair => pair.Value == response.Trim().ToUpperInvariant()).Key;

        public static string ToScpi(this bool value) => ScpiUtilities.ToScpi(value);

        public static string ToScpi(this SourceShape shape) => ShapeMnemonics[shape];

        public static string ToVb(this bool value) => ScpiUtilities.ToVb(value);
    }

    public static class DataTypeExtensions
    {
        public static DataType ToDataType(this SourceMode mode) => DataType.Double;

        public static DataType ToDataType(this MeasureFunction function) => DataType.Double;
    }

    public class AcValueModeJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(AcValueMode);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
            Enum.Parse(typeof(AcValueMode), (string)reader.Value);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(value.ToString());
    }

    public interface IDriverRegistry
    {
        void Register(InstrumentDriverBase sampleDriver, Func<DeviceSettings, InstrumentDriverBase> factory);
    }

    /// <summary> The host's driver registry: a sample of each driver kind and the factory for configured instances. </summary>
    public class DriverRegistry : IDriverRegistry
    {
        private readonly Dictionary<string, Func<DeviceSettings, InstrumentDriverBase>> factories = new Dictionary<string, Func<DeviceSettings, InstrumentDriverBase>>();

        public List<InstrumentDriverBase> Samples { get; } = new List<InstrumentDriverBase>();

        public void Register(InstrumentDriverBase sampleDriver, Func<DeviceSettings, InstrumentDriverBase> factory)
        {
            Samples.Add(sampleDriver);
            factories[sampleDriver.DriverName] = factory;
        }

        public InstrumentDriverBase Create(string driverName, DeviceSettings settings) => factories[driverName](settings);
    }

    public interface IMonitorPaneTemplate
    {
        event EventHandler TemplateClosing;

        string Header { get; set; }

        object EmbeddedView { set; }

        bool ValueVisible { set; }

        bool StatusVisible { set; }

        bool ConnectionSwitchEnabled { set; }

        RefreshTimer RefreshTimer { get; }

        string Status { get; set; }

        string Value { get; set; }

        string StatusTooltip { set; }

        void SetFault(string fault);

        void ClearFault();

        void ReportMonitorPaneOperationException(Exception exception, string operation);

        void ReportMonitorPaneOperationExceptionAndDisconnect(Exception exception, string operation);
    }

    /// <summary> The pane's refresh timer: the host raises Tick every Interval while it is enabled. </summary>
    public class RefreshTimer
    {
        public event EventHandler Tick;

        public TimeSpan Interval { get; set; }

        public bool IsEnabled { get; private set; }

        public void Start() => IsEnabled = true;

        public void Stop() => IsEnabled = false;

        /// <summary> One refresh of the host's loop: raises Tick when the timer is enabled. </summary>
        public void RaiseTick()
        {
            if (IsEnabled) Tick?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary> A monitor pane of the host, showing one driver. </summary>
    public class MonitorPaneTemplate : IMonitorPaneTemplate
    {
        private readonly InstrumentDriverBase driver;

        public MonitorPaneTemplate(InstrumentDriverBase driver) => this.driver = driver;

        public event EventHandler TemplateClosing;

        public string Header { get; set; }

        public object EmbeddedView { get; set; }

        public bool ValueVisible { get; set; }

        public bool StatusVisible { get; set; }

        public bool ConnectionSwitchEnabled { get; set; }

        public RefreshTimer RefreshTimer { get; } = new RefreshTimer();

        public string Status { get; set; }

        public string Value { get; set; }

        public string StatusTooltip { get; set; }

        public string Fault { get; private set; }

        public void SetFault(string fault) => Fault = fault;

        public void ClearFault() => Fault = null;

        public void ReportMonitorPaneOperationException(Exception exception, string operation) => SetFault($"{operation}: {exception.Message}");

        public void ReportMonitorPaneOperationExceptionAndDisconnect(Exception exception, string operation)
        {
            ReportMonitorPaneOperationException(exception, operation);
            driver.Connected = false;
        }

        public void Close() => TemplateClosing?.Invoke(this, EventArgs.Empty);
    }

    public interface IMonitorPaneTemplateService
    {
        string AddTemplate(InstrumentDriverBase driver);

        IMonitorPaneTemplate GetTemplate(string id);
    }

    public class MonitorPaneTemplateService : IMonitorPaneTemplateService
    {
        /// <summary> The panes, by id. </summary>
        public Dictionary<string, IMonitorPaneTemplate> Templates { get; } = new Dictionary<string, IMonitorPaneTemplate>();

        public string AddTemplate(InstrumentDriverBase driver)
        {
            var id = Guid.NewGuid().ToString();
            Templates[id] = new MonitorPaneTemplate(driver);
            return id;
        }

        public IMonitorPaneTemplate GetTemplate(string id) => Templates[id];
    }
}
