/*
 * Each test drives the KI2182 module through a Host started with Ke2182Module, then checks the
 * module's registrations, the settings and their validator, the settings editor, the driver on the
 * simulator or on a fake GPIB Instrument, and the sequence configuration node. ConnectedDriver is
 * the usual way in: Host.Connected switches the settings to the simulator, or to GPIB when an
 * Instrument is given, then attaches a pane and connects. Tests that must hook events or keep the
 * pane create the driver from the registry themselves and connect it after that.
 */
using System;
using System.Linq;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;
using PrisaDex;
using PrisaDex.MCSPlatform.Models;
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
    public class Ke2182Tests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for every test, so each test gets its own
        /// Host, driver registry, data feed and region manager.
        /// </summary>
        private readonly Host host = new Host(new Ke2182Module());

        /// <summary>
        /// With no instrument the simulator answers; with one, the settings' GPIB interface
        /// ("GPIB0::7" by default) is chosen and the Instrument is registered as the host
        /// communicator.
        /// </summary>
        private Ke2182Driver ConnectedDriver(Ke2182Settings settings = null, Instrument instrument = null) =>
            host.Connected<Ke2182Driver>("KI2182", settings ?? new Ke2182Settings(), instrument);

        /// <summary>
        /// ShowProperties must run first: the RecordingRegionManager keeps the view target and
        /// navigation parameters it receives, and the resolved view model then reads those
        /// parameters in OnNavigatedTo, as a real navigation would pass them.
        /// </summary>
        private Ke2182SettingsViewModel EditorOf(Ke2182Settings settings)
        {
            settings.ShowProperties(host.Regions, settings);
            var viewModel = host.Resolve<Ke2182SettingsViewModel>();
            viewModel.OnNavigatedTo(new NavigationContext(host.Regions.Parameters));
            return viewModel;
        }

        [Fact]
        public void ModuleStartRegistersTheDriverTheNodeTypesAndHasTheGroupIcon()
        {
            var sample = Assert.IsType<Ke2182Driver>(host.Drivers.Samples.Single());
            Assert.IsType<Ke2182Settings>(sample.GetDefaultSettings());
            // The node type has to be a known serializer type for both profile sequences and node
            // lists.
            Assert.Contains(typeof(Ke2182ConfigurationNode), SerializerKnownTypes.GetKnownTypes(typeof(ProfileSequence)));
            Assert.Contains(typeof(Ke2182ConfigurationNode), SerializerKnownTypes.GetKnownTypes(typeof(NodeList)));
            Assert.NotEmpty(ImageResourceLoader.LoadBitmapFromAssembly("Ke2182DriverModule", Ke2182Module.KeithleyGroupName + ".png"));
        }

        [Fact]
        public void SettingsDefaultsAreValidAndCarryTheSimulatorsReplyTable()
        {
            var settings = new Ke2182Settings();
            // SupportedInterfaces leaves out the simulator, which Interfaces puts at index 0, so
            // the cast to SimulatorSettings below reads the simulator entry.
            Assert.Equal(new[] { "Native ASRL3", "GPIB0::7", "ASRL3" }, settings.SupportedInterfaces.Select(i => i.Name));
            Assert.Equal("Native ASRL3", settings.CurrentInterface);
            Assert.False(settings.ApplyMeasureVoltageRange || settings.ApplyDisplayDigits || settings.ApplyNplCycles);
            Assert.True(settings.MeasureVoltageAutoRangeEnabled);
            var replies = ((SimulatorSettings)settings.Interfaces[0]).SimulatedCommands;
            // The reply table is keyed by the driver's SCPI constants plus "?", so it answers the
            // driver's own queries; here it gives 1 NPLC and 8 display digits.
            Assert.StartsWith(settings.InstrumentSignature, replies["*IDN?"]);
            Assert.Equal("1", replies[Ke2182Driver.NplcScpi + "?"]);
            Assert.Equal("8", replies[Ke2182Driver.DisplayDigitsScpi + "?"]);
            // ValidateModel replaces Errors, and the defaults must also pass the base rule that
            // CurrentInterface names one of the interfaces.
            settings.ValidateModel();
            Assert.Empty(settings.Errors);
        }

        /// <summary>
        /// The NPLC limits are 0.1 and 60, both inclusive, so 0.09 and 60.1 fail; 100 passes only
        /// because ApplyNplCycles is false.
        /// </summary>
        [Theory]
        [InlineData(0.1, true, true)]
        [InlineData(60, true, true)]
        [InlineData(0.09, true, false)]
        [InlineData(60.1, true, false)]
        [InlineData(100, false, true)]
        public void ValidatorChecksNplcOnlyWhenItIsApplied(double nplc, bool apply, bool valid)
        {
            var settings = new Ke2182Settings { NplCycles = nplc, ApplyNplCycles = apply };
            settings.ValidateModel();
            Assert.Equal(valid, settings.Errors.Count == 0);
        }

        [Fact]
        public void ShowPropertiesOpensTheEditorOnTheSettings()
        {
            var settings = new Ke2182Settings();
            var editor = EditorOf(settings);
            Assert.Equal("Ke2182SettingsView", host.Regions.Target);
            Assert.Same(settings, editor.Model);
            // ToggleSettingsApplyIsChecked works as a three-state box: true sets all three apply
            // flags, and clearing any one flag makes it null.
            editor.ToggleSettingsApplyIsChecked = true;
            Assert.True(settings.ApplyMeasureVoltageRange && settings.ApplyDisplayDigits && settings.ApplyNplCycles);
            editor.ApplyDisplayDigits = false;
            Assert.Null(editor.ToggleSettingsApplyIsChecked);
        }

        [Theory]
        [InlineData(nameof(Ke2182Settings.ApplyMeasureVoltageRange), true)]
        [InlineData(nameof(Ke2182Settings.MeasureVoltageRange), 0.1)]
        [InlineData(nameof(Ke2182Settings.ApplyDisplayDigits), true)]
        [InlineData(nameof(Ke2182Settings.DisplayDigits), 5)]
        [InlineData(nameof(Ke2182Settings.ApplyNplCycles), true)]
        [InlineData(nameof(Ke2182Settings.NplCycles), 2.0)]
        public void EachEditorSetterWritesAndValidates(string property, object value)
        {
            // an empty name is invalid whatever the setter writes: the errors show that the setter validated
            var settings = new Ke2182Settings { Name = string.Empty };
            var editor = EditorOf(settings);
            // Reflection reads the property of the same name on the editor and on the settings,
            // and Assert.Equal compares boxed values, so each InlineData value must have the
            // property's exact type (5 as int, 2.0 as double).
            typeof(Ke2182SettingsViewModel).GetProperty(property).SetValue(editor, value);
            Assert.Equal(value, typeof(Ke2182Settings).GetProperty(property).GetValue(settings));
            Assert.NotEmpty(settings.Errors);
        }

        [Fact]
        public void ConnectAppliesTheSettingsThroughTheSimulatorAndDisconnectCompletes()
        {
            var settings = new Ke2182Settings
            {
                ApplyNplCycles = true, NplCycles = 2.5, ApplyDisplayDigits = true, DisplayDigits = 6,
                ApplyMeasureVoltageRange = true, MeasureVoltageRange = 10
            };
            // Built without ConnectedDriver so that the completion handlers are attached before
            // Connected is set; MonitorPane.Attach gives the driver the pane that Host.Connected
            // would attach.
            var driver = (Ke2182Driver)host.Drivers.Create("KI2182", settings.Simulated());
            MonitorPane.Attach(driver);
            int connected = 0, disconnected = 0;
            driver.ConnectionComplete += (s, e) => connected++;
            driver.DisconnectionComplete += (s, e) => disconnected++;

            driver.Connected = true;
            Assert.Equal(1, connected);
            Assert.NotNull(driver.Simulator);
            Assert.Equal(2.5, driver.IntegrationNplc);
            Assert.Equal(6, driver.DisplayDigits);
            Assert.Equal(10, driver.Range);
            // Applying a fixed range turns auto range off.
            Assert.False(driver.MeasureAutoRangeEnabled);

            driver.Connected = false;
            Assert.Equal(1, disconnected);
            Assert.Null(driver.Simulator);
        }

        /// <summary>
        /// Range rounds the requested magnitude up to the next entry of the table: 0.005 goes to
        /// 0.01, -5 goes to 10 with the sign dropped, 1 stays 1, and 1000, above the table, is held
        /// at 100.
        /// </summary>
        [Theory]
        [InlineData(0.005, 0.01)]
        [InlineData(1, 1)]
        [InlineData(-5, 10)]
        [InlineData(1000, 100)]
        public void RangeTakesTheNextRangeOfTheTableAndEndsAutoRange(double requested, double range)
        {
            var driver = ConnectedDriver();
            driver.Range = requested;
            Assert.Equal(range, driver.Range);
            Assert.False(driver.MeasureAutoRangeEnabled);
        }

        /// <summary>
        /// Starting at range 1 forces a change: with auto range on, the forced reading picks the
        /// smallest range that holds its magnitude (0.002 gives 0.01, -3 gives 10), and 500, over
        /// the top, gives 100.
        /// </summary>
        [Theory]
        [InlineData(0.002, 0.01)]
        [InlineData(-3, 10)]
        [InlineData(500, 100)]
        public void AutoRangeFollowsTheReading(double voltage, double range)
        {
            var driver = ConnectedDriver();
            driver.Range = 1;
            driver.MeasureAutoRangeEnabled = true;
            driver.Simulator.ForceVoltage(voltage);
            Assert.True(driver.MeasureAutoRangeEnabled);
            Assert.Equal(range, driver.Range);
        }

        [Theory]
        [InlineData(0.1, true)]
        [InlineData(60, true)]
        [InlineData(0.09, false)]
        [InlineData(60.5, false)]
        public void IntegrationNplcRoundTripsWithinItsLimits(double nplc, bool accepted)
        {
            var driver = ConnectedDriver();
            if (accepted)
            {
                driver.IntegrationNplc = nplc;
            }
            else
            {
                Assert.Throws<ArgumentOutOfRangeException>(() => driver.IntegrationNplc = nplc);
            }
            // A rejected value throws and leaves the value set on connect, which must equal
            // Ke2182Settings.DefaultNplc.
            Assert.Equal(accepted ? nplc : Ke2182Settings.DefaultNplc, driver.IntegrationNplc);
        }

        [Theory]
        [InlineData(4, true)]
        [InlineData(8, true)]
        [InlineData(3, false)]
        [InlineData(9, false)]
        public void DisplayDigitsRoundTripWithinTheirLimits(int digits, bool accepted)
        {
            var driver = ConnectedDriver();
            // 6 is set first, so a rejected value can be seen leaving a known value; only 4 to 8
            // inclusive are accepted.
            driver.DisplayDigits = 6;
            if (accepted)
            {
                driver.DisplayDigits = digits;
            }
            else
            {
                Assert.Throws<ArgumentOutOfRangeException>(() => driver.DisplayDigits = digits);
            }
            Assert.Equal(accepted ? digits : 6, driver.DisplayDigits);
        }

        [Fact]
        public void ReadAndFetchGiveTheSimulatorsVoltage()
        {
            var driver = ConnectedDriver();
            driver.Simulator.ForceVoltage(0.25);
            Assert.Equal(0.25, driver.Read(100));
            Assert.Equal(0.25, driver.Fetch(100));
        }

        [Fact]
        public void WrittenQueryIsAnsweredByTheNextReadOnly()
        {
            var driver = ConnectedDriver();
            driver.Write("*IDN?");
            Assert.Equal(((SimulatorSettings)driver.Settings.Interfaces[0]).SimulatedCommands["*IDN?"], driver.Read());
            // A written query has its reply queued for one Read only; the next Read gives an empty
            // string.
            Assert.Equal(string.Empty, driver.Read());
        }

        [Fact]
        public void OnlyVoltageIsMeasured()
        {
            var driver = ConnectedDriver();
            driver.MeasureMode = MeasureMode.Voltage;
            driver.MeasureFunction = MeasureFunction.Voltage;
            Assert.Throws<NotSupportedException>(() => driver.MeasureMode = MeasureMode.Standard);
            Assert.Throws<NotSupportedException>(() => driver.MeasureFunction = MeasureFunction.Current);
            Assert.Equal(MeasureFunction.Voltage, driver.MeasureFunction);
        }

        [Fact]
        public void RefreshUpdatesTheChannelsAndTheMeasurementStatus()
        {
            var driver = (Ke2182Driver)host.Drivers.Create("KI2182", new Ke2182Settings().Simulated());
            var pane = MonitorPane.Attach(driver);
            driver.Connected = true;
            driver.Range = 0.1;
            driver.Simulator.ForceVoltage(0.05);
            // Setting the register to Overflow makes Overload true. The tick below reads the
            // status back from the simulator, which reports None, and so clears it.
            driver.LastMeasurementEventRegister = Ke2182Driver.MeasurementStatusRegisterFlags.Overflow;
            Assert.True(driver.Overload);

            pane.RefreshTimer.RaiseTick();
            Assert.Equal(0.05, driver.MeasurementDataChannel.Value);
            Assert.Equal(0.1, driver.MeasurementRangeDataChannel.Value);
            Assert.Equal(Ke2182Driver.MeasurementStatusRegisterFlags.None, driver.MeasurementStatus);
            Assert.False(driver.Overload);
            Assert.Contains(driver.MeasurementDataChannel, host.DataFeed.Channels);
            Assert.Contains(driver.MeasurementRangeDataChannel, host.DataFeed.Channels);
        }

        [Fact]
        public void OnAnInstrumentNumbersAreWrittenAndReadWithADecimalPointInAnyCulture()
        {
            var instrument = new Instrument();
            // The refresh sends one combined query: range, auto range, latest reading and status,
            // each with ":" in front and joined by ";". The reply is split in the same order (0.1,
            // auto off, 0.05, status 0). The key must match the sent text exactly, or Instrument
            // answers "0".
            instrument.Replies[$":{Ke2182Driver.RangeScpi}?;:{Ke2182Driver.AutoRangeScpi}?;:SENSe1:DATA:LATest?;:{Ke2182Driver.MeasurementStatusQuery}"] =
                "+1.000000E-01;0;+5.000000E-02;0";
            var driver = ConnectedDriver(instrument: instrument);
            // Under de-DE the driver must still write "0.1" and parse "+1.000000E-01" with a
            // decimal point, so numbers do not depend on the current culture.
            Instrument.WithCommaDecimals(() =>
            {
                driver.Range = 0.1;
                driver.IntegrationNplc = 0.5;
                host.Pane.RefreshTimer.RaiseTick();
            });
            Assert.Contains("SENSe1:VOLTage:RANGe 0.1", instrument.Sent);
            Assert.Contains("SENSe1:VOLTage:NPLCycles 0.5;*OPC?", instrument.Sent);
            Assert.Equal(new object[] { 0.1, 0.05 }, new[] { driver.MeasurementRangeDataChannel.Value, driver.MeasurementDataChannel.Value });
        }

        [Theory]
        [InlineData(false, false, "No instrument is selected.")]
        [InlineData(true, true, "The selected instrument is not present.")]
        [InlineData(true, false, null)]
        public void NodeValidationNeedsAPresentInstrument(bool selected, bool invalid, string error)
        {
            var node = new Ke2182ConfigurationNode { SelectedInstrument = selected ? new DeviceInfo("Nano") { Invalid = invalid } : null };
            Assert.Equal(error, node.Errors.SingleOrDefault()?.ErrorMessage);
        }

        [Fact]
        public void NodeScriptsTheSettingsEditedThroughItsViewModel()
        {
            var node = new Ke2182ConfigurationNode { SelectedInstrument = new DeviceInfo("Nano") };
            var viewModel = host.Resolve<Ke2182ConfigurationNodeViewModel>();
            // SetModel links the settings view model to the node's Settings, so these edits are
            // what BuildScript writes.
            viewModel.SetModel(node);
            viewModel.SettingsViewModel.ToggleSettingsApplyIsChecked = true;
            viewModel.SettingsViewModel.NplCycles = 0.5;
            viewModel.SettingsViewModel.DisplayDigits = 6;
            viewModel.SettingsViewModel.MeasureVoltageRange = 0.1;

            var script = new ScriptBuilder();
            node.BuildScript(script);
            var sub = $"ConfigureKI2182_{node.ScriptFriendlyAddress}()";
            Assert.Equal($"Call {sub}", script.NodeCode.ToString().Trim());
            // The sub lines keep a fixed order (NPLC, digits, range) and use the selected
            // instrument's name as the object; RemoveEmptyEntries drops the blank lines around the
            // sub.
            Assert.Equal(new[] { $"Sub {sub}", "    Nano.IntegrationNplc = 0.5", "    Nano.DisplayDigits = 6", "    Nano.Range = 0.1", "End Sub" },
                script.Subroutines.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Theory]
        [InlineData(double.NaN, "KI2182.MeasureAutoRangeEnabled = True")]
        [InlineData(10, "KI2182.Range = 10")]
        public void NodeScriptsAutoRangeOrRange(double range, string line)
        {
            // No instrument is selected, so the expected line uses the driver name "KI2182". With
            // the range applied, NaN writes the auto-range line and a number writes Range.
            var node = new Ke2182ConfigurationNode();
            node.Settings.ApplyMeasureVoltageRange = true;
            node.Settings.MeasureVoltageRange = range;
            var script = new ScriptBuilder();
            node.BuildScript(script);
            Assert.Contains($"    {line}{Environment.NewLine}", script.Subroutines.ToString());
        }

        [Fact]
        public void NodeCopyEqualsTheOriginalUntilItsSettingsDiffer()
        {
            var node = new Ke2182ConfigurationNode { SelectedInstrument = new DeviceInfo("Nano") };
            node.Settings.ApplyNplCycles = true;
            // The copy keeps Id and instrument but has settings of its own: changing its NPLC
            // breaks equality. The cast to Node selects the Equals(Node) overload for the null
            // check.
            var copy = (Ke2182ConfigurationNode)node.CopyNode();
            Assert.Equal(node.Id, copy.Id);
            Assert.Equal("Nano", copy.SelectedInstrument.Name);
            Assert.True(copy.Equals(node));
            copy.Settings.NplCycles = 2;
            Assert.False(copy.Equals(node));
            Assert.False(node.Equals((Node)null));
        }
    }
}
