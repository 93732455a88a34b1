/*
 * Each test drives the KI2400 source-measure module through its own Host and follows the numbered
 * section headers: module start, device settings and their validator, the settings editor, connect
 * in simulation, scripted driver members on the simulator, the monitor refresh, and the sequence
 * node. The validator and script tests are driven by tables through MemberData: SettingsCases
 * pairs the start of an expected message, or a "no error" marker, with a change to default
 * settings, and Scripts pairs such a change with the subroutine lines it should produce. Most
 * driver tests connect through ConnectedDriver, which uses the simulator unless an Instrument is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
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
    public class Ke2400Tests
    {
        private readonly Host host = new Host(new Ke2400Module());

        /// <summary>
        /// The GPIB interface that Host.Connected picks for an Instrument is "GPIB0::12" by
        /// default.
        /// </summary>
        private Ke2400Driver ConnectedDriver(Ke2400Settings settings = null, Instrument instrument = null) =>
            host.Connected<Ke2400Driver>("KI2400", settings ?? new Ke2400Settings(), instrument);

        // ---- 1. Module start

        [Fact]
        public void ModuleStartRegistersTheDriverAndTheNodeTypes()
        {
            Assert.IsType<Ke2400Driver>(host.Drivers.Samples.Single());
            // The module registers a factory from settings to simulator in the container; calling
            // it with default settings must give a Ke2400Simulator.
            Assert.IsType<Ke2400Simulator>(host.Resolve<Func<Ke2400Settings, Ke2400Simulator>>()(new Ke2400Settings()));
            Assert.Contains(typeof(Ke2400ConfigurationNode), SerializerKnownTypes.GetKnownTypes(typeof(ProfileSequence)));
            Assert.Contains(typeof(Ke2400ConfigurationNode), SerializerKnownTypes.GetKnownTypes(typeof(NodeList)));
            // RegisterNodes' group icon (RegisterNodes itself needs WPF).
            Assert.NotEmpty(ImageResourceLoader.LoadBitmapFromAssembly("Ke2400DriverModule", Ke2400Module.KeithleyGroupName + ".png"));
        }

        // ---- 2. Device settings

        [Fact]
        public void DefaultSettingsAreValidAndOfferTheSimulatorAndThreeInterfaces()
        {
            var settings = new Ke2400Settings();
            settings.ValidateModel();
            Assert.Empty(settings.Errors);
            Assert.Equal(new[] { "Simulator", "Native ASRL3", "GPIB0::12", "ASRL3" }, settings.Interfaces.Select(i => i.Name));
            Assert.Equal("Native ASRL3", settings.CurrentInterface);
            // Assert.Equal goes through Equals, which in the base class compares the type, Name,
            // logger name, signature and current interface.
            Assert.Equal(settings, settings.Copy());
        }

        /// <summary>
        /// Each case changes default settings just enough to break one rule. Several pairs show
        /// that a rule checks only applied values and depends on source mode: an applied 1.1 A
        /// current amplitude fails only while sourcing current, since voltage is the default.
        /// Casting 7 to an enum gives a value outside its defined members. A current range of
        /// 0.0105 above a 0.001 A compliance fails, while the default auto range with the same
        /// compliance passes.
        /// </summary>
        public static TheoryData<string, Action<Ke2400Settings>> SettingsCases => new TheoryData<string, Action<Ke2400Settings>>
        {
            { "Terminals must be", s => { s.ApplyTerminals = true; s.Terminals = (Terminals)7; } },
            { "Source mode must be", s => { s.ApplySourceMode = true; s.SourceMode = (SourceMode)7; } },
            { "Measure function must be", s => { s.ApplyMeasureFunction = true; s.MeasureFunction = (MeasureFunction)7; } },
            { "Source current must be", s => { s.SourceMode = SourceMode.Current; s.ApplyCurrentAmplitude = true; s.CurrentAmplitude = 1.1; } },
            { "no error: the current amplitude while sourcing voltage", s => { s.ApplyCurrentAmplitude = true; s.CurrentAmplitude = 1.1; } },
            { "Source voltage must be", s => { s.ApplyVoltageAmplitude = true; s.VoltageAmplitude = -211; } },
            { "no error: a voltage amplitude not applied", s => { s.VoltageAmplitude = -211; } },
            { "Measure current range must be between", s => { s.ApplyMeasureCurrentRange = true; s.MeasureCurrentRange = 2; } },
            { "Current measurement range cannot be set", s => { s.ApplySourceMode = true; s.SourceMode = SourceMode.Current; s.ApplyMeasureCurrentRange = true; } },
            { "Measure current range must be less than or equal", s => { s.ApplyMeasureFunction = s.ApplyComplianceCurrent = s.ApplyMeasureCurrentRange = true; s.ComplianceCurrent = 0.001; s.MeasureCurrentRange = 0.0105; } },
            { "no error: measure current auto range", s => { s.ApplyMeasureFunction = s.ApplyComplianceCurrent = s.ApplyMeasureCurrentRange = true; s.ComplianceCurrent = 0.001; } },
            { "With the 200V source range", s => { s.ApplySourceVoltageRange = s.ApplyMeasureCurrentRange = true; s.SourceVoltageRange = 210; s.MeasureCurrentRange = 1.05; } },
            { "Measure voltage range must be between", s => { s.MeasureFunction = MeasureFunction.Voltage; s.ApplyMeasureVoltageRange = true; s.MeasureVoltageRange = 300; } },
            { "Voltage measurement range cannot be set", s => { s.ApplySourceMode = s.ApplyMeasureVoltageRange = true; } },
            { "Measure voltage range must be less than or equal", s => { s.MeasureFunction = MeasureFunction.Voltage; s.ApplyMeasureFunction = s.ApplyComplianceVoltage = s.ApplyMeasureVoltageRange = true; s.ComplianceVoltage = 2; s.MeasureVoltageRange = 21; } },
            { "no error: measure voltage auto range", s => { s.MeasureFunction = MeasureFunction.Voltage; s.ApplyMeasureFunction = s.ApplyComplianceVoltage = s.ApplyMeasureVoltageRange = true; s.ComplianceVoltage = 2; } },
            { "With the 1A source range", s => { s.ApplySourceCurrentRange = s.ApplyMeasureVoltageRange = true; s.SourceCurrentRange = 1.05; s.MeasureVoltageRange = 210; } },
            { "Source current range must be", s => { s.SourceMode = SourceMode.Current; s.ApplySourceCurrentRange = true; s.SourceCurrentRange = 2; } },
            { "Source voltage range must be", s => { s.ApplySourceVoltageRange = true; s.SourceVoltageRange = 300; } },
            { "Current compliance magnitude", s => { s.ApplyComplianceCurrent = true; s.ComplianceCurrent = 1e-10; } },
            { "Voltage compliance magnitude", s => { s.SourceMode = SourceMode.Current; s.ApplyComplianceVoltage = true; s.ComplianceVoltage = 300; } },
            { "Voltage protection limit magnitude", s => { s.ApplyVoltageProtectionLimit = true; s.VoltageProtectionLimit = -211; } },
        };

        [Theory]
        [MemberData(nameof(SettingsCases))]
        public void ValidatorRejectsOnlyAppliedValuesOutsideTheirRules(string error, Action<Ke2400Settings> change)
        {
            var settings = new Ke2400Settings();
            change(settings);
            settings.ValidateModel();
            if (error.StartsWith("no error"))
            {
                Assert.Empty(settings.Errors);
            }
            else
            {
                // Assert.Single makes a case fail if it breaks a second rule, so each change must
                // stay clear of every other rule.
                Assert.StartsWith(error, Assert.Single(settings.Errors).ErrorMessage);
            }
        }

        // ---- 3. Settings editor

        [Fact]
        public void SettingsEditorTakesTheNavigatedSettingsAndEachSetterWritesAndValidates()
        {
            var settings = new Ke2400Settings();
            settings.ShowProperties(host.Regions, settings);
            Assert.Equal("Ke2400SettingsView", host.Regions.Target);
            var editor = host.Resolve<Ke2400SettingsViewModel>();
            editor.OnNavigatedTo(new NavigationContext(host.Regions.Parameters));
            Assert.Same(settings, editor.Settings);

            // The source toggle sets four apply flags, and clearing any one of them leaves it null
            // (mixed).
            editor.ToggleSourceApplyIsChecked = true;
            Assert.True(settings.ApplySourceMode && settings.ApplyOutputEnabled && settings.ApplyCurrentAmplitude && settings.ApplyVoltageAmplitude);
            editor.ApplyOutputEnabled = false;
            Assert.Null(editor.ToggleSourceApplyIsChecked);

            // This rule is checked only because the toggle set ApplyVoltageAmplitude. Each setter
            // runs validation again, so 300 adds the error and 3 clears it.
            editor.VoltageAmplitude = 300;
            Assert.Equal(300, settings.VoltageAmplitude);
            Assert.StartsWith("Source voltage must be", Assert.Single(settings.Errors).ErrorMessage);
            editor.VoltageAmplitude = 3;
            Assert.Empty(settings.Errors);
        }

        [Fact]
        public void SettingsEditorOffersAutoRangeAndTheInstrumentsRanges()
        {
            // Resolved without navigation, since the lists come from the static range tables: each
            // list starts with NaN, the auto-range entry, followed by the table in order.
            var editor = host.Resolve<Ke2400SettingsViewModel>();
            void AssertOffers(double[] ranges, List<KeyValuePair<string, double>> offered) =>
                Assert.Equal(new[] { double.NaN }.Concat(ranges), offered.Select(p => p.Value));
            AssertOffers(Ke2400Settings.SourceCurrentRanges, editor.AvailableSourceCurrentRanges);
            AssertOffers(Ke2400Settings.SourceVoltageRanges, editor.AvailableSourceVoltageRanges);
            AssertOffers(Ke2400Settings.MeasureCurrentRanges, editor.AvailableMeasureCurrentRanges);
            AssertOffers(Ke2400Settings.MeasureVoltageRanges, editor.AvailableMeasureVoltageRanges);
        }

        // ---- 4. Connect and disconnect in simulation

        [Fact]
        public void ConnectInSimulationAppliesTheSettingsAndDisconnectCompletes()
        {
            var settings = new Ke2400Settings
            {
                ApplyTerminals = true, Terminals = Terminals.Front,
                ApplySourceMode = true, SourceMode = SourceMode.Current,
                ApplyMeasureFunction = true, MeasureFunction = MeasureFunction.Voltage,
                ApplyComplianceVoltage = true, ComplianceVoltage = 5,
                ApplySourceCurrentRange = true, SourceCurrentRange = 0.0105,
                ApplyCurrentAmplitude = true, CurrentAmplitude = 0.002,
                ApplyMeasureVoltageRange = true, MeasureVoltageRange = 21,
                ApplyVoltageProtectionLimit = true, VoltageProtectionLimit = 40,
                ApplyOutputEnabled = true, OutputEnabled = true
            };
            var driver = (Ke2400Driver)host.Drivers.Create("KI2400", settings.Simulated());
            MonitorPane.Attach(driver);
            var events = new List<string>();
            // The handler reads the simulator's output state while ConnectionComplete is being
            // raised, so "output True" shows that OutputEnabled was applied before connect
            // completed.
            driver.ConnectionComplete += (sender, e) => events.Add("connected, output " + driver.Simulator.OutputEnabled);
            driver.DisconnectionComplete += (sender, e) => events.Add("disconnected");

            driver.Connected = true;
            // Doubles are written as 5.0 and 21.0 so that the expected tuple has the same element
            // types as the driver's properties; an int there would make the tuples unequal.
            Assert.Equal((Terminals.Front, SourceMode.Current, MeasureFunction.Voltage, 5.0, 0.0105, 0.002, 21.0, 40.0),
                (driver.Terminals, driver.SourceMode, driver.MeasureFunction, driver.ComplianceVoltage, driver.SourceCurrentRange,
                    driver.CurrentAmplitude, driver.MeasureVoltageRange, driver.VoltageProtectionLimit));

            driver.Connected = false;
            Assert.Null(driver.Simulator);
            Assert.Equal(new[] { "connected, output True", "disconnected" }, events);
        }

        [Theory]
        [InlineData(SourceMode.Voltage)]
        [InlineData(SourceMode.Current)]
        public void ConnectAppliesComplianceAndFixedMeasureRangesOnlyForTheOtherQuantityThanTheSourced(SourceMode mode)
        {
            var voltageSource = mode == SourceMode.Voltage;
            var driver = ConnectedDriver(new Ke2400Settings
            {
                ApplySourceMode = true, SourceMode = mode,
                ApplyComplianceCurrent = true, ComplianceCurrent = 0.0105,
                ApplyComplianceVoltage = true, ComplianceVoltage = 2,
                ApplyMeasureCurrentRange = true, MeasureCurrentRange = 0.00105,
                ApplyMeasureVoltageRange = true, MeasureVoltageRange = 2.1
            });
            // Only the limit on the measured quantity is applied: when sourcing voltage,
            // compliance current is 0.0105 and compliance voltage keeps 21; when sourcing current,
            // compliance voltage is 2 and compliance current keeps 0.000105. A fixed measure range
            // likewise applies only to the measured quantity, and the other one keeps auto range.
            Assert.Equal(voltageSource ? 0.0105 : 0.000105, driver.ComplianceCurrent);
            Assert.Equal(voltageSource ? 21 : 2, driver.ComplianceVoltage);
            Assert.Equal(voltageSource, !driver.MeasureCurrentAutoRangeEnabled && driver.MeasureCurrentRange == 0.00105);
            Assert.Equal(!voltageSource, !driver.MeasureVoltageAutoRangeEnabled && driver.MeasureVoltageRange == 2.1);
        }

        // ---- 5. Scripted control

        [Fact]
        public void ScriptedMembersDriveTheSimulator()
        {
            var driver = ConnectedDriver();
            driver.SourceMode = SourceMode.Current;
            driver.CurrentAmplitude = 0.002;
            // Sourcing 0.002 A with auto range picks 0.0105, the next range above the level. A
            // manual 0.0005 then turns auto range off and snaps up to 0.00105, and the voltage
            // Range of 3 snaps up to 21.
            Assert.Equal((true, 0.0105), (driver.SourceAutoRangeEnabled, driver.SourceRange));
            driver.SourceRange = 0.0005;
            Assert.Equal((false, 0.00105), (driver.SourceAutoRangeEnabled, driver.SourceRange));

            driver.MeasureFunction = MeasureFunction.Voltage;
            driver.Range = 3;
            Assert.Equal((false, 21.0), (driver.MeasureAutoRangeEnabled, driver.Range));
            driver.MeasureAutoRangeEnabled = true;
            // With voltage as the measure function, the general MeasureAutoRangeEnabled switches
            // voltage auto range on.
            Assert.True(driver.MeasureVoltageAutoRangeEnabled);

            driver.ComplianceVoltage = 5;
            driver.Terminals = Terminals.Front;
            driver.OutputEnabled = true;
            Assert.Equal((5.0, Terminals.Front, true), (driver.ComplianceVoltage, driver.Terminals, driver.OutputEnabled));
            Assert.NotEqual(0, driver.Read(0));
            Assert.Equal(default(ScpiUtilities.StatusRegister), driver.Status);
        }

        [Fact]
        public void OnAnInstrumentNumbersAreWrittenWithADecimalPointInAnyCulture()
        {
            // The function query is answered with current measurement, and every other query gets
            // "0"; the sent commands must keep a decimal point under de-DE.
            var instrument = new Instrument { Replies = { [":SENSe:FUNCtion?"] = "\"CURR:DC\"" } };
            var driver = ConnectedDriver(instrument: instrument);
            Instrument.WithCommaDecimals(() =>
            {
                driver.VoltageAmplitude = 0.5;
                driver.ComplianceCurrent = 0.0105;
            });
            Assert.Contains(":SOURce:VOLTage 0.5", instrument.Sent);
            Assert.Contains(":SENSe:CURRent:PROTection 0.0105", instrument.Sent);
        }

        [Theory]
        [InlineData(5, 20)]
        [InlineData(50, 40)]
        [InlineData(-70, 60)]
        [InlineData(160, 160)]
        [InlineData(170, 210)]
        public void SimulatorSnapsTheVoltageProtectionLimitAndClampsTheVoltageToIt(double limit, double snapped)
        {
            var driver = ConnectedDriver();
            driver.VoltageAmplitude = -300;
            driver.VoltageProtectionLimit = limit;
            // The limit's magnitude is mapped onto the instrument's limit levels (5 gives 20, 50
            // gives 40, -70 gives 60, 160 stays, 170 gives 210), and the -300 V amplitude is then
            // clamped to minus that limit.
            Assert.Equal((snapped, -snapped), (driver.VoltageProtectionLimit, driver.VoltageAmplitude));
        }

        [Fact]
        public void SimulatorClampsTheCurrentAndSnapsRangesUpToTheInstrumentsRanges()
        {
            var driver = ConnectedDriver();
            // -2 A is clamped to -1.05. Ranges are snapped by magnitude: 0.002 goes up to 0.0105
            // and -1e-7 up to 1.05e-6, 300 is held at the top range of 210, and 2.1 is already a
            // range.
            driver.CurrentAmplitude = -2;
            driver.MeasureCurrentRange = 0.002;
            driver.SourceCurrentRange = -1e-7;
            driver.MeasureVoltageRange = 300;
            driver.SourceVoltageRange = 2.1;
            Assert.Equal((-1.05, 0.0105, 1.05e-6, 210.0, 2.1),
                (driver.CurrentAmplitude, driver.MeasureCurrentRange, driver.SourceCurrentRange, driver.MeasureVoltageRange, driver.SourceVoltageRange));
        }

        [Fact]
        public void ReadAndFetchAreRefusedWhileTheOutputIsOff()
        {
            var driver = ConnectedDriver();
            Assert.Throws<InvalidOperationException>(() => driver.Read(0));
            Assert.Throws<InvalidOperationException>(() => driver.Fetch(0));
            driver.OutputEnabled = true;
            Assert.NotEqual(0, driver.Fetch(0));
        }

        [Theory]
        [InlineData(SourceMode.Current, MeasureFunction.Current, 0.01)]
        [InlineData(SourceMode.Voltage, MeasureFunction.Voltage, -5)]
        public void ShortcutsSourceTheLevelWithTheOutputOn(SourceMode mode, MeasureFunction function, double level)
        {
            // The measure function is set to the sourced quantity, so Read returns the sourced
            // level within a tolerance of the level's size times NoiseFactor (0.01 A allows 0.01 ×
            // NoiseFactor).
            var driver = ConnectedDriver(new Ke2400Settings { ApplyMeasureFunction = true, MeasureFunction = function });
            if (mode == SourceMode.Current)
            {
                driver.Current(level);
            }
            else
            {
                driver.Voltage(level);
            }

            Assert.Equal((mode, true), (driver.SourceMode, driver.OutputEnabled));
            Assert.Equal(level, driver.Read(0), Math.Abs(level) * Ke2400Simulator.NoiseFactor);
        }

        // ---- 6. Monitor pane: the view and its view model need WPF; the data channels and the refresh run here.

        [Fact]
        public void RefreshTickUpdatesTheFourDataChannels()
        {
            // Created here rather than through ConnectedDriver so the test keeps the pane whose
            // timer it ticks.
            var driver = (Ke2400Driver)host.Drivers.Create("KI2400", new Ke2400Settings().Simulated());
            var pane = MonitorPane.Attach(driver);
            driver.Connected = true;
            driver.Voltage(5);
            Assert.True(driver.OutputEnabled); // what the monitor view model reads when the tick raises OutputEnabled

            pane.RefreshTimer.RaiseTick();

            // A null Fault shows that the refresh ran without error. Channels are looked up by
            // name: a 5 V source on auto range reports range 21, and the measurement range follows
            // the default current function.
            Assert.Null(pane.Fault);
            var values = host.DataFeed.Channels.ToDictionary(c => c.ChannelName, c => c.Value);
            Assert.Equal(new object[] { 5.0, 21.0, driver.MeasureCurrentRange }, new[] { values["SourceAmplitude"], values["SourceRange"], values["MeasurementRange"] });
            Assert.IsType<double>(values["Measurement"]);
        }

        // ---- 7. Sequence node

        [Fact]
        public void NodeValidatesItsInstrumentAndTheSettingsItsViewModelEdits()
        {
            var node = new Ke2400ConfigurationNode();
            node.ValidateModel();
            Assert.Equal(McsPlatformResources.Instrument_NotSelected, Assert.Single(node.Errors).ErrorMessage);
            node.SelectedInstrument = new DeviceInfo("SMU") { Invalid = true };
            // Setting SelectedInstrument updates Errors without another ValidateModel call: an
            // invalid device gives "not present", and a valid one gives no error.
            Assert.Equal(McsPlatformResources.Instrument_NotPresent, Assert.Single(node.Errors).ErrorMessage);
            node.SelectedInstrument = new DeviceInfo("SMU");
            Assert.Empty(node.Errors);

            var viewModel = host.Resolve<Ke2400ConfigurationNodeViewModel>();
            viewModel.SetModel(node);
            // SetModel links the editor to node.Settings, so after ValidateModel the out-of-range
            // limit shows up as the node's only error.
            viewModel.SettingsViewModel.ApplyVoltageProtectionLimit = true;
            viewModel.SettingsViewModel.VoltageProtectionLimit = 300;
            node.ValidateModel();
            Assert.StartsWith("Voltage protection limit", Assert.Single(node.Errors).ErrorMessage);
        }

        /// <summary>
        /// The first case applies nothing, so the sub is empty. The second shows that lines follow
        /// the node's fixed order, not the order of the flags, and that unset values are written
        /// too (Rear terminals, output False). The third shows the default current function and
        /// that an applied auto measure range is scripted as MeasureCurrentAutoRangeEnabled.
        /// </summary>
        public static TheoryData<Action<Ke2400Settings>, string[]> Scripts => new TheoryData<Action<Ke2400Settings>, string[]>
        {
            { s => { s.SourceMode = SourceMode.Current; s.VoltageAmplitude = 5; s.OutputEnabled = true; }, new string[0] },
            {
                s =>
                {
                    s.ApplySourceMode = s.ApplyTerminals = s.ApplyCurrentAmplitude = s.ApplyComplianceVoltage = s.ApplyOutputEnabled = true;
                    s.SourceMode = SourceMode.Current;
                    s.CurrentAmplitude = 0.0025;
                    s.ComplianceVoltage = 2.5;
                },
                new[] { "SMU.SourceMode = SourceMode.Current", "SMU.Terminals = Terminals.Rear", "SMU.ComplianceVoltage = 2.5", "SMU.CurrentAmplitude = 0.0025", "SMU.OutputEnabled = False" }
            },
            {
                s =>
                {
                    s.ApplyMeasureFunction = s.ApplyMeasureCurrentRange = s.ApplySourceVoltageRange = s.ApplyVoltageProtectionLimit = true;
                    s.SourceVoltageRange = 21;
                    s.VoltageProtectionLimit = 40;
                },
                new[] { "SMU.MeasureFunction = MeasureFunction.Current", "SMU.MeasureCurrentAutoRangeEnabled = True", "SMU.SourceVoltageRange = 21", "SMU.VoltageProtectionLimit = 40" }
            },
        };

        [Theory]
        [MemberData(nameof(Scripts))]
        public void NodeScriptCallsASubWithOneLinePerAppliedSetting(Action<Ke2400Settings> change, string[] lines)
        {
            var node = new Ke2400ConfigurationNode { SelectedInstrument = new DeviceInfo("SMU") };
            change(node.Settings);
            var builder = new ScriptBuilder();
            node.BuildScript(builder);

            var method = $"ConfigureKI2400_{node.ScriptFriendlyAddress}()";
            Assert.Equal($"Call {method}" + Environment.NewLine, builder.NodeCode.ToString());
            var sub = new[] { string.Empty, $"Sub {method}" }.Concat(lines.Select(l => "    " + l)).Concat(new[] { "End Sub", string.Empty });
            // Empty entries are kept on purpose: the subroutine text starts with a line break and
            // ends with one after End Sub.
            Assert.Equal(sub, builder.Subroutines.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None));
        }

        [Fact]
        public void NodeCopyEqualsTheNodeUntilItsSettingsChange()
        {
            var node = new Ke2400ConfigurationNode { SelectedInstrument = new DeviceInfo("SMU") };
            node.Settings.ApplyTerminals = true;
            var copy = node.Copy();
            Assert.True(copy.Equals(node));
            // Copy gives the copy its own Settings, so changing the copy's terminals leaves the
            // original alone and breaks equality.
            Assert.NotSame(node.Settings, copy.Settings);
            copy.Settings.Terminals = Terminals.Front;
            Assert.False(copy.Equals(node));
        }
    }
}
