/*
 * Tests for the KI6487 driver module: module registration, settings validation, the settings and
 * node editors, the driver's control and readings, the finish operation, and the configuration
 * node's validation, script generation and copying. Each test works through the shared Host, which
 * starts the module and hands out drivers, regions and view models. Drivers come either from
 * ConnectedDriver, which returns an already connected driver that has a Simulator unless an
 * Instrument with canned replies is given, or from Drivers.Create when the test itself must watch
 * the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;
using PrisaDex;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Resources;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementSteps;
using PrisaDex.MeasurementSteps.ViewModels;
using PrisaDex.MLInfrastructure;
using PrisaDex.Models;
using PrisaDex.ViewModels;
using Prism.Regions;
using Xunit;

namespace KeithleyDrivers.Tests
{
    public class Ki6487Tests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own Host and
        /// module, and no driver or region state carries over between tests.
        /// </summary>
        private readonly Host host = new Host(new Ki6487Module());

        /// <summary>
        /// Settings default to a fresh Ki6487Settings. Without an instrument the driver can be
        /// steered through its Simulator, as the auto-range test does.
        /// </summary>
        private Ki6487Driver ConnectedDriver(Ki6487Settings settings = null, Instrument instrument = null) =>
            host.Connected<Ki6487Driver>("KI6487", settings ?? new Ki6487Settings(), instrument);

        [Fact]
        public void ModuleStartRegistersTheDriverAndTheNodeTypes()
        {
            // Starting the module must leave exactly one driver sample, and Single fails on none
            // or more than one.
            Assert.IsType<Ki6487Driver>(host.Drivers.Samples.Single());
            // The node type must be a known serializer type for both ProfileSequence and NodeList,
            // so that a sequence holding the node can be serialized in either form.
            Assert.Contains(typeof(Ki6487ConfigurationNode), SerializerKnownTypes.GetKnownTypes(typeof(ProfileSequence)));
            Assert.Contains(typeof(Ki6487ConfigurationNode), SerializerKnownTypes.GetKnownTypes(typeof(NodeList)));
        }

        [Fact]
        public void DefaultSettingsAreValidAndGiveEachInterfaceTheLoggerName()
        {
            var settings = (Ki6487Settings)host.Drivers.Samples.Single().GetDefaultSettings();
            settings.ValidateModel();

            Assert.Empty(settings.Errors);
            Assert.True(settings.CurrentMeasurementAutoRangeEnabled);
            Assert.Equal(settings.SupportedInterfaces.First().Name, settings.CurrentInterface);
            // Only the serial, TCP/IP socket and GPIB interfaces are checked. Repeat with a count
            // of three also requires that exactly three such interfaces exist.
            var named = settings.SupportedInterfaces.Where(i => i is SerialSettings || i is TcpipSocketSettings || i is GpibSettings);
            Assert.Equal(Enumerable.Repeat("KI6487CommunicationLogger", 3), named.Select(i => i.CommunicationLoggerName));
        }

        [Theory]
        [InlineData("MedianFilterRank", 6, double.NaN, false)]
        [InlineData("DigitalFilterCount", 1, double.NaN, false)]
        [InlineData("VoltageAmplitude", 506, double.NaN, false)]
        [InlineData("VoltageAmplitude", 20, 10, false)]
        [InlineData("VoltageAmplitude", 20, 50, true)]
        [InlineData("AmplitudeAtFinish", 20, 10, false)]
        [InlineData("VoltageSourceCurrentLimit", 0.02, 10, true)]
        [InlineData("VoltageSourceCurrentLimit", 0.02, 50, false)]
        [InlineData("VoltageSourceCurrentLimit", 0.03, double.NaN, false)]
        public void ValidatorChecksTheValueAgainstTheSourceRange(string property, double value, double sourceRange, bool valid)
        {
            // NaN in the data means that no source range is applied. Otherwise the range is
            // applied with that value, so each row checks one value against one range, or against
            // none.
            var settings = new Ki6487Settings { ApplyVoltageSourceRangeInVolts = !double.IsNaN(sourceRange), VoltageSourceRangeInVolts = sourceRange };
            var type = typeof(Ki6487Settings);
            // Setting the matching Apply flag makes validation consider the value at all.
            type.GetProperty("Apply" + property).SetValue(settings, true);
            // InlineData hands every value over as a double, so ChangeType converts it for integer
            // properties such as MedianFilterRank. The rows show the rules: amplitude 20 fails
            // with a 10 V range and passes with 50, while a 0.02 current limit passes with 10 V
            // and fails with 50.
            type.GetProperty(property).SetValue(settings, Convert.ChangeType(value, type.GetProperty(property).PropertyType));
            settings.ValidateModel();
            Assert.Equal(valid, !settings.Errors.Any());
        }

        [Fact]
        public void ShowPropertiesOpensTheEditorOnTheSettings()
        {
            var settings = new Ki6487Settings();
            // The settings show their editor by navigating the host's region manager, which only
            // records the target and the parameters.
            settings.ShowProperties(host.Regions, settings);
            Assert.Equal("Ki6487SettingsView", host.Regions.Target);

            var editor = host.Resolve<Ki6487SettingsViewModel>();
            // The recorded parameters are passed back in, so the editor resolves to the same
            // settings object that asked to be shown.
            editor.OnNavigatedTo(new NavigationContext(host.Regions.Parameters));
            // Checking the source toggle must set both the range and the output Apply flags.
            editor.ToggleSourceSettingsApplyIsChecked = true;
            editor.VoltageAmplitude = 20;

            Assert.Same(settings, editor.Settings);
            Assert.True(settings.ApplyVoltageSourceRangeInVolts && settings.ApplyOutputEnabled);
            Assert.Equal(20, settings.VoltageAmplitude);
            Assert.NotEmpty(settings.Errors); // 20 V is past the 10 V source range
        }

        [Fact]
        public void ConnectAppliesTheSettingsAndDisconnectReportsIt()
        {
            var settings = new Ki6487Settings
            {
                ApplyMeasureFunction = true, MeasureFunction = MeasureFunction.Resistance,
                ApplyVoltageAmplitude = true, VoltageAmplitude = 3,
                ApplyOutputEnabled = true, OutputEnabled = true,
            };
            // Simulated picks the first interface of the settings before the driver is created.
            var driver = (Ki6487Driver)host.Drivers.Create("KI6487", settings.Simulated());
            // Attach gives the driver a monitor pane and its data channels. Without it, RaiseTick
            // would refresh nothing and SourceAmplitudeDataChannel would not follow the applied
            // amplitude.
            var pane = MonitorPane.Attach(driver);
            var events = new List<string>();
            driver.ConnectionComplete += (s, e) => events.Add("connected");
            driver.DisconnectionComplete += (s, e) => events.Add("disconnected");

            driver.Connected = true;
            Assert.Equal(MeasureFunction.Resistance, driver.MeasureFunction);
            Assert.True(driver.OutputEnabled);
            pane.RefreshTimer.RaiseTick();
            Assert.Equal(3.0, driver.SourceAmplitudeDataChannel.Value);

            driver.Connected = false;
            // Disconnecting must release the simulator, and the events must fire once each, in
            // connect and then disconnect order.
            Assert.Null(driver.Simulator);
            Assert.Equal(new[] { "connected", "disconnected" }, events);
        }

        [Fact]
        public void ScriptedControlSetsTheInstrument()
        {
            var driver = ConnectedDriver();
            driver.MeasureFunction = MeasureFunction.Resistance;
            driver.CurrentMeasurementRange = 3e-6;
            driver.CurrentMeasurementAutoRangeLowerLimit = 2e-8;
            driver.CurrentMeasurementAutoRangeUpperLimit = 2e-3;
            driver.ZeroCheckEnabled = true;
            driver.PerformZeroCorrection();
            driver.DigitalFilterEnabled = true;
            driver.DigitalFilterType = DigitalFilterType.Repeating;
            driver.DigitalFilterCount = 5;
            driver.MedianFilterEnabled = true;
            driver.MedianFilterRank = 3;
            driver.EnableAnalogFilterDamping = true;
            driver.VoltageSourceRangeInVolts = 50;
            // ComplianceLimit is expected to land in VoltageSourceCurrentLimit, as asserted below.
            driver.ComplianceLimit = 2e-3;
            driver.InterlockEnabled = true;
            driver.Voltage(5);

            Assert.Equal(MeasureFunction.Resistance, driver.MeasureFunction);
            Assert.Equal(2e-5, driver.CurrentMeasurementRange); // the smallest range that holds 3 µA
            Assert.False(driver.CurrentMeasurementAutoRangeEnabled);
            Assert.Equal(new[] { 2e-8, 2e-3 }, new[] { driver.CurrentMeasurementAutoRangeLowerLimit, driver.CurrentMeasurementAutoRangeUpperLimit });
            // After zero correction the driver must leave zero check off and zero correction on.
            Assert.Equal(new[] { false, true }, new[] { driver.ZeroCheckEnabled, driver.ZeroCorrectionEnabled });
            Assert.True(driver.DigitalFilterEnabled && driver.MedianFilterEnabled && driver.EnableAnalogFilterDamping);
            Assert.Equal(DigitalFilterType.Repeating, driver.DigitalFilterType);
            Assert.Equal(new[] { 5, 3 }, new[] { driver.DigitalFilterCount, driver.MedianFilterRank });
            Assert.Equal(new[] { 50, 2e-3, 5 }, new[] { driver.VoltageSourceRangeInVolts, driver.VoltageSourceCurrentLimit, driver.VoltageAmplitude });
            // Voltage(5) sets the amplitude and must also turn the output on.
            Assert.True(driver.InterlockEnabled && driver.OutputEnabled);
            // After this whole sequence of commands, no status bits may be set.
            Assert.Equal(default(ScpiUtilities.StatusRegister), driver.Status);
        }

        [Fact]
        public void DriverRefusesWhatTheInstrumentCannotDo()
        {
            var driver = ConnectedDriver();
            Assert.Throws<ArgumentOutOfRangeException>(() => driver.MeasureFunction = MeasureFunction.Voltage);
            // Zero correction needs zero check on, and it is off on a fresh driver.
            Assert.Throws<InvalidOperationException>(() => driver.PerformZeroCorrection()); // zero check is off
            driver.Connected = false;
            // Reading after disconnect must throw, not return a stale value.
            Assert.Throws<InvalidOperationException>(() => driver.Read(0));
        }

        [Theory]
        [InlineData(1.5e-6, 2e-6)]
        [InlineData(1.0, 0.02)] // over the top range
        public void AutoRangeTakesTheSmallestRangeThatHoldsTheReading(double reading, double range)
        {
            var driver = ConnectedDriver();
            driver.Simulator.MeasuredAmplitude = reading;
            driver.CurrentMeasurementAutoRangeEnabled = true;
            Assert.Equal(range, driver.CurrentMeasurementRange);
        }

        [Fact]
        public void ReadingsStayWithinTheRangeAndFollowTheMeasureFunction()
        {
            const double range = 2e-6;
            var driver = ConnectedDriver();
            driver.CurrentMeasurementRange = range;

            var currents = Enumerable.Range(0, 20).Select(_ => driver.Read(0)).ToList();
            // Each reading must stay within 0.1 % of the 2 µA range, and at least one must fall
            // under 90 % of it, so readings are not pinned at full scale.
            Assert.All(currents, current => Assert.InRange(Math.Abs(current), 0, range * 1.001));
            Assert.Contains(currents, current => Math.Abs(current) < 0.9 * range);

            driver.MeasureFunction = MeasureFunction.Resistance;
            // With the output off there is no source voltage, so a resistance fetch must give 0.
            Assert.Equal(0, driver.Fetch(0)); // output off
            driver.Voltage(5);
            // With 5 V across a current of at most 2.002 µA, the resistance must be at least about
            // 2.4975 MΩ.
            Assert.InRange(Math.Abs(driver.Read(0)), 5 / (range * 1.001), double.MaxValue);
        }

        [Fact]
        public void OnAnInstrumentReadingsLoseOnlyTheirUnitAndNumbersKeepTheirDecimalPointInAnyCulture()
        {
            // The reply carries the reading with a unit suffix, then two more fields. Only the
            // first field's number must come back, here 1.25e5 from the OHM reading.
            var instrument = new Instrument { Replies = { [":READ?"] = "+1.250000E+05OHM,+1.000000E+00,+0.000000E+00" } };
            var driver = ConnectedDriver(instrument: instrument);
            Assert.Equal(1.25e5, driver.Read(0));

            var current = 0.0;
            // Inside this call numbers are formatted with a comma decimal separator. Parsing the
            // reply and formatting the sent amplitude must still use a point, so "2.5" must reach
            // the instrument and not "2,5".
            Instrument.WithCommaDecimals(() =>
            {
                instrument.Replies[":READ?"] = "-1.500000E-09A,+1.000000E+00,+0.000000E+00";
                current = driver.Read(0);
                driver.VoltageAmplitude = 2.5;
            });
            Assert.Equal(-1.5e-9, current);
            Assert.Contains(":SOURce:VOLTage:AMPLitude 2.5", instrument.Sent);
        }

        [Theory]
        [InlineData(false, false, "No changes to instrument")]
        [InlineData(true, false, "Go to 2 V")]
        [InlineData(false, true, "Turn on output")]
        [InlineData(true, true, "Go to 2 V, Turn on output")]
        public void FinishOperationAppliesTheChosenSwitches(bool applyAmplitude, bool applyOutput, string description)
        {
            var driver = ConnectedDriver(new Ki6487Settings
            {
                ApplyAmplitudeAtFinish = applyAmplitude, AmplitudeAtFinish = 2,
                ApplyOutputEnabledAtFinish = applyOutput, OutputEnabledAtFinish = true,
            });
            // The amplitude is set to 1 first, so a finish that does not apply the amplitude
            // leaves it at 1 and one that does moves it to 2.
            driver.VoltageAmplitude = 1;

            var finish = driver.GetFinishOperation();
            finish.Operation(CancellationToken.None);

            // The description joins the chosen actions with ", ", or reports no changes when none
            // is chosen.
            Assert.Equal(description, finish.Description);
            Assert.Equal(applyAmplitude ? 2 : 1, driver.VoltageAmplitude);
            Assert.Equal(applyOutput, driver.OutputEnabled);
        }

        [Fact]
        public void NodeValidatesTheInstrumentAndTheSettings()
        {
            var node = new Ki6487ConfigurationNode();
            node.ValidateModel();
            Assert.Equal(McsPlatformResources.Instrument_NotSelected, Assert.Single(node.Errors).ErrorMessage);

            node.SelectedInstrument = new DeviceInfo("Pico") { Invalid = true };
            // Assigning SelectedInstrument revalidates the node without a call to ValidateModel.
            // An invalid device gives the not-present error in place of not-selected.
            Assert.Equal(McsPlatformResources.Instrument_NotPresent, Assert.Single(node.Errors).ErrorMessage);

            node.Settings.ApplyMedianFilterRank = true;
            node.Settings.MedianFilterRank = 6;
            node.SelectedInstrument = new DeviceInfo("Pico");
            // The median rank error shows only once the instrument is valid, and it is then the
            // only error, with ranks allowed from 1 to 5.
            Assert.Equal("Median filter rank must be between 1 and 5", Assert.Single(node.Errors).ErrorMessage);
        }

        [Fact]
        public void BuildScriptCallsASubroutineThatAppliesTheChosenSettingsInOrder()
        {
            var node = new Ki6487ConfigurationNode { SelectedInstrument = new DeviceInfo("Pico") };
            node.Settings.ApplyMeasureFunction = true;
            node.Settings.MeasureFunction = MeasureFunction.Resistance;
            node.Settings.ApplyCurrentMeasurementRange = true; // NaN: auto range
            // The upper limit keeps its default value, which the script writes as 0.02.
            node.Settings.ApplyCurrentMeasurementAutoRangeUpperLimit = true;
            node.Settings.ApplyVoltageAmplitude = true;
            node.Settings.VoltageAmplitude = 1.5;
            node.Settings.ApplyOutputEnabled = true;
            node.Settings.OutputEnabled = true;
            var script = new ScriptBuilder();

            node.BuildScript(script);

            // The subroutine name carries the node's ScriptFriendlyAddress, so each node gets its
            // own subroutine.
            var subroutine = $"ConfigureKI6487_{node.ScriptFriendlyAddress}()";
            // The node code holds only the call. The settings themselves go into the subroutine.
            Assert.Equal("Call " + subroutine + Environment.NewLine, script.NodeCode.ToString());
            // The split starts with an empty entry because the subroutine text begins with a line
            // break, and ends with one because it ends with a line break. Only settings whose
            // Apply flag is set appear, under the instrument's name.
            Assert.Equal(new[]
            {
                "",
                "Sub " + subroutine,
                "    Pico.MeasureFunction = MeasureFunction.Resistance",
                "    Pico.CurrentMeasurementAutoRangeEnabled = True",
                "    Pico.CurrentMeasurementAutoRangeUpperLimit = 0.02",
                "    Pico.VoltageAmplitude = 1.5",
                "    Pico.OutputEnabled = True",
                "End Sub",
                "",
            }, script.Subroutines.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None));
        }

        [Fact]
        public void CopyEqualsTheNodeUntilTheSettingsDiffer()
        {
            var node = new Ki6487ConfigurationNode { SelectedInstrument = new DeviceInfo("Pico") };
            var copy = node.Copy();
            // A fresh copy must compare equal to its node.
            Assert.True(copy.Equals(node));

            copy.Settings.VoltageAmplitude = 2;
            // Changing only the copy's settings must make the two unequal, through both the typed
            // overload and the Node overload, so the copy cannot share its settings object with
            // the node.
            Assert.False(copy.Equals(node));
            Assert.False(copy.Equals((Node)node));
        }

        [Fact]
        public void NodeEditorEditsTheNodeSettings()
        {
            var node = new Ki6487ConfigurationNode();
            var editor = host.Resolve<Ki6487ConfigurationNodeViewModel>();
            // SetModel binds the settings view model to the node's own settings, so edits in the
            // editor land in the node at once.
            editor.SetModel(node);
            editor.SettingsViewModel.ApplyVoltageAmplitude = true;
            editor.SettingsViewModel.VoltageAmplitude = 2;
            Assert.True(node.Settings.ApplyVoltageAmplitude);
            Assert.Equal(2, node.Settings.VoltageAmplitude);
        }
    }
}
