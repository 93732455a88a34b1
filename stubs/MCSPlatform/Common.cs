// Stand-in for the host MCSPlatform (PrisaDex), MCSPlatformCommon.DataFeed / Interfaces / Models / Communicators / Utilities:
// data channels and the data feed, user preferences, finish operations and the communicator, with only the members the modules call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure.Types;
using Prism.Mvvm;

namespace MCSPlatformCommon.DataFeed
{
    public class DataChannel : BindableBase
    {
        private object value;

        public DataChannel(string instrumentName, string channelName, string description, DataType dataType, int rate)
        {
            InstrumentName = instrumentName;
            ChannelName = channelName;
            Description = description;
            DataType = dataType;
            Rate = rate;
        }

        public string InstrumentName { get; }

        public string ChannelName { get; }

        public string Description { get; }

        public DataType DataType { get; private set; }

        public int Rate { get; }

        public bool IsDefault { get; set; }

        public bool IsActive { get; set; }

        public object Value
        {
            get => value;
            private set => SetProperty(ref this.value, value);
        }

        public void UpdateCurrentValue(object newValue)
        {
            Value = newValue;
            IsActive = true;
        }

        public void UpdateCurrentValue(object newValue, DataType dataType)
        {
            DataType = dataType;
            UpdateCurrentValue(newValue);
        }
    }

    public interface IDataFeedEngine
    {
        void AddRange(IEnumerable<DataChannel> channels);
    }

    /// <summary> The host's data feed: the channels that the drivers publish. </summary>
    public class DataFeedEngine : IDataFeedEngine
    {
        public List<DataChannel> Channels { get; } = new List<DataChannel>();

        public void AddRange(IEnumerable<DataChannel> channels) => Channels.AddRange(channels);
    }
}

namespace MCSPlatformCommon.Interfaces
{
    public interface IUserPreferences : INotifyPropertyChanged
    {
        int PreferredVoltageDigits { get; }

        int PreferredCurrentDigits { get; }

        int PreferredResistanceDigits { get; }
    }

    public class UserPreferences : BindableBase, IUserPreferences
    {
        private int preferredVoltageDigits = 6;
        private int preferredCurrentDigits = 6;
        private int preferredResistanceDigits = 6;

        public int PreferredVoltageDigits
        {
            get => preferredVoltageDigits;
            set => SetProperty(ref preferredVoltageDigits, value);
        }

        public int PreferredCurrentDigits
        {
            get => preferredCurrentDigits;
            set => SetProperty(ref preferredCurrentDigits, value);
        }

        public int PreferredResistanceDigits
        {
            get => preferredResistanceDigits;
            set => SetProperty(ref preferredResistanceDigits, value);
        }
    }

    public interface IGlobalExecutionService { }

    public class GlobalExecutionService : IGlobalExecutionService { }
}

namespace MCSPlatformCommon.Models
{
    public class DeviceInfo
    {
        public DeviceInfo(string name) => Name = name;

        public string Name { get; }

        /// <summary> True when the instrument is no longer present. </summary>
        public bool Invalid { get; set; }
    }

    /// <summary> An operation that the host runs on an instrument when a sequence finishes. </summary>
    public class InstrumentFinishOperation
    {
        public InstrumentFinishOperation(string description, Action<CancellationToken> operation)
        {
            Description = description;
            Operation = operation;
        }

        public string Description { get; }

        public Action<CancellationToken> Operation { get; }

        public string InstrumentName { get; set; }

        public bool IsEnabled { get; set; }
    }
}

namespace MCSPlatformCommon.Communicators
{
    public interface ICommunicator
    {
        void Open(InterfaceSettings interfaceSettings);

        void Close();

        string Query(string command);

        void Write(string command);

        string Read();
    }

    public class InstrumentCommunicationException : Exception
    {
        public InstrumentCommunicationException(string message) : base(message) { }
    }

    /// <summary> The host's communicator. No instrument is attached to this machine: every exchange fails. </summary>
    public class Communicator : ICommunicator
    {
        private InterfaceSettings interfaceSettings;

        public void Open(InterfaceSettings settings)
        {
            interfaceSettings = settings;
            throw NoInstrument();
        }

        public void Close() => interfaceSettings = null;

        public string Query(string command) => throw NoInstrument();

        public void Write(string command) => throw NoInstrument();

        public string Read() => throw NoInstrument();

        private InstrumentCommunicationException NoInstrument() =>
            new InstrumentCommunicationException($"No instrument answers on {interfaceSettings?.Name ?? "a closed interface"}.");
    }
}

namespace MCSPlatformCommon.Utilities
{
    public static class UtilitiesNamespace { }
}
