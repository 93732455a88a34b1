// Stand-in for the host MCSPlatform (PrisaDex), MCSPlatformCommon.Settings: device settings and the
// communication-interface settings, with only the members the modules call.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FluentValidation;
using FluentValidation.Results;
using Ivi.Visa;
using MCSPlatformCommon.Drivers;
using Prism.Regions;

namespace MCSPlatformCommon.Settings
{
    [DataContract]
    public abstract class DeviceSettings
    {
        private readonly SimulatorSettings simulatorSettings = new SimulatorSettings();

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string CommunicationLoggerName { get; set; }

        [DataMember]
        public string InstrumentSignature { get; set; }

        [DataMember]
        public string CurrentInterface { get; set; }

        public List<InterfaceSettings> SupportedInterfaces { get; } = new List<InterfaceSettings>();

        /// <summary> Every interface: the simulator first, then the supported ones. </summary>
        public IList<InterfaceSettings> Interfaces => new InterfaceSettings[] { simulatorSettings }.Concat(SupportedInterfaces).ToList();

        public IList<ValidationFailure> Errors { get; private set; } = new List<ValidationFailure>();

        public abstract DriverCategory DriverCategory { get; }

        public abstract string HelpTarget { get; }

        public abstract string HelpContext { get; }

        public abstract void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings);

        protected abstract DeviceSettings CreateNewSettings();

        public virtual DeviceSettings Copy()
        {
            var copy = CreateNewSettings();
            copy.Name = Name;
            copy.CommunicationLoggerName = CommunicationLoggerName;
            copy.InstrumentSignature = InstrumentSignature;
            copy.CurrentInterface = CurrentInterface;
            copy.simulatorSettings.SimulatedCommands = new Dictionary<string, string>(simulatorSettings.SimulatedCommands);
            return copy;
        }

        public override bool Equals(object obj) =>
            obj is DeviceSettings other && other.GetType() == GetType() && other.Name == Name
            && other.CommunicationLoggerName == CommunicationLoggerName && other.InstrumentSignature == InstrumentSignature
            && other.CurrentInterface == CurrentInterface;

        public override int GetHashCode() => (Name ?? string.Empty).GetHashCode();

        protected virtual ValidationResult Validate() => new DeviceSettingsValidator().Validate(this);

        public void ValidateModel() => Errors = Validate().Errors;
    }

    public class DeviceSettingsValidator : AbstractValidator<DeviceSettings>
    {
        public DeviceSettingsValidator()
        {
            RuleFor(s => s.Name).NotEmpty();
            RuleFor(s => s.CurrentInterface).Must((s, name) => s.Interfaces.Any(i => i.Name == name))
                .WithMessage("The current interface is not one of the device's interfaces.");
        }
    }

    public abstract class InterfaceSettings
    {
        public abstract string Name { get; }

        public int TimeoutInMilliseconds { get; set; }

        public string CommunicationLoggerName { get; set; }

        public bool DisableTerminationSettingsChanges { get; set; }
    }

    public class SimulatorSettings : InterfaceSettings
    {
        public override string Name => "Simulator";

        /// <summary> The simulated link's replies, by query. </summary>
        public Dictionary<string, string> SimulatedCommands { get; set; } = new Dictionary<string, string>();
    }

    public class GpibSettings : InterfaceSettings
    {
        public override string Name => $"GPIB{Board}::{Address}";

        public int Board { get; set; }

        public int Address { get; set; }
    }

    public class SerialSettings : InterfaceSettings
    {
        public override string Name => Port;

        public string Port { get; set; }

        public int BaudRate { get; set; }

        public short DataBits { get; set; }

        public SerialStopBitsMode StopBits { get; set; }

        public SerialParity Parity { get; set; }

        public SerialFlowControlModes FlowControl { get; set; }

        public bool DisableSerialSettingsChanges { get; set; }

        public int RecoveryTimeInMilliseconds { get; set; }
    }

    public class NativeSerialSettings : InterfaceSettings
    {
        public NativeSerialSettings(SerialSettings serialSettings) => Serial = serialSettings;

        public override string Name => "Native " + Serial.Name;

        public SerialSettings Serial { get; }
    }

    public class TcpipSocketSettings : InterfaceSettings
    {
        public override string Name => $"TCPIP socket {Port}";

        public int Port { get; set; }
    }

    public class NativeTcpipSocketSettings : InterfaceSettings
    {
        public NativeTcpipSocketSettings(TcpipSocketSettings tcpipSocketSettings) => Socket = tcpipSocketSettings;

        public override string Name => "Native " + Socket.Name;

        public TcpipSocketSettings Socket { get; }
    }
}
