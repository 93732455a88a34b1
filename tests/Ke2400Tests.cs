using System.Linq;
using MCSPlatformCommon.Drivers;
using PrisaDex;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MeasurementSteps;
using PrisaDex.MLInfrastructure;
using PrisaDex.Models;
using Xunit;

namespace KeithleyDrivers.Tests
{
    public class Ke2400Tests
    {
        private readonly Host host = new Host(new Ke2400Module());

        private Ke2400Driver ConnectedDriver(Ke2400Settings settings = null)
        {
            var driver = (Ke2400Driver)host.Drivers.Create("KI2400", (settings ?? new Ke2400Settings()).Simulated());
            MonitorPane.Attach(driver);
            driver.Connected = true;
            return driver;
        }

        [Fact]
        public void ModuleStartRegistersTheDriverAndTheNodeTypes()
        {
            Assert.IsType<Ke2400Driver>(host.Drivers.Samples.Single());
            Assert.Contains(typeof(Ke2400ConfigurationNode), SerializerKnownTypes.GetKnownTypes(typeof(ProfileSequence)));
            Assert.Contains(typeof(Ke2400ConfigurationNode), SerializerKnownTypes.GetKnownTypes(typeof(NodeList)));
        }

        [Fact]
        public void ConnectInSimulationAppliesTheSettings()
        {
            var driver = ConnectedDriver();
            Assert.True(driver.Connected);
            Assert.True(driver.IsSimulated);
        }
    }
}
