/*
 * Exercises the Keithley 6220 and 6221 current-source module through a shared test Host: module
 * registration, settings validation, the settings editor view model, connecting simulated or
 * recorded instruments, scripted control, finish operations and configuration-node script
 * generation. Each test builds settings, obtains a driver from host (by sample index, by Create
 * with simulated settings, or through host.Connected, optionally with an Instrument that records
 * sent commands), then asserts on driver properties, data channels, sent commands or generated
 * script text. The expected numbers trace the driver's limits: ±0.105 A amplitude, a
 * voltage-compliance cap that rejects 200, and snapping to the valid current ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using PrisaDex;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Resources;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementSteps;
using PrisaDex.MLInfrastructure;
using PrisaDex.Models;
using PrisaDex.ViewModels;
using Prism.Regions;
using Xunit;

namespace KeithleyDrivers.Tests
{
    public class Ke6220Tests
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so each test gets its own Host and
        /// module.
        /// </summary>
        private readonly Host host = new Host(new Ke6220Module());


        /// <summary>
        /// The cast on the first branch gives the conditional one type, so callers get the shared
        /// base whichever model is chosen.
        /// </summary>
        private static Ke622XSettingsBase NewSettings(bool ac) => ac ? (Ke622XSettingsBase)new Ke6221Settings() : new Ke6220Settings();

        /// <summary>
        /// Every line, including the last, ends with Environment.NewLine, which is how the script
        /// builder's output is compared.
        /// </summary>
        private static string Lines(params string[] lines) => string.Concat(lines.Select(l => l + Environment.NewLine));

        [Fact]
        public void ModuleStartRegistersBothDriversTheNodeTypesAndTheGroupIcon()
        {
            // The order matters: other tests use sample 0 as the 6220 and sample 1 as the 6221.
            Assert.Equal(new[] { typeof(Ke6220Driver), typeof(Ke6221Driver) }, host.Drivers.Samples.Select(d => d.GetType()));
            foreach (var container in new[] { typeof(ProfileSequence), typeof(NodeList) })
            {
                Assert.Contains(typeof(Ke6220ConfigurationNode), SerializerKnownTypes.GetKnownTypes(container));
                Assert.Contains(typeof(Ke6221ConfigurationNode), SerializerKnownTypes.GetKnownTypes(container));
            }
            Assert.NotEmpty(ImageResourceLoader.LoadBitmapFromAssembly("Ke6220DriverModule", Ke6220Module.KeithleyGroupName + ".png"));
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(1, true)]
        public void DefaultSettingsAreValidAndOfferTheSimulator(int sample, bool ac)
        {
            var settings = (Ke622XSettingsBase)host.Drivers.Samples[sample].GetDefaultSettings();
            settings.ValidateModel();
            Assert.Empty(settings.Errors);
            Assert.Equal(ac, settings.SupportsAc);
            Assert.Equal(host.Drivers.Samples[sample].DriverName, settings.Name);
            // The interface list is compared in order, with the simulator first.
            Assert.Equal(new[] { "Simulator", "Native ASRL3", "Native TCPIP socket 7777", "ASRL3", "TCPIP socket 7777", "GPIB0::12" }, settings.Interfaces.Select(i => i.Name));
        }

        [Theory]
        [InlineData(SourceShape.Dc, 0.105, 0, true)]
        [InlineData(SourceShape.Dc, -0.105, 0, true)]
        [InlineData(SourceShape.Dc, 0.11, 0, false)]
        [InlineData(SourceShape.Sine, 0.07, 0, true)] // 70 mA RMS is 99 mA peak
        [InlineData(SourceShape.Sine, 0.08, 0, false)] // 80 mA RMS is 113 mA peak
        [InlineData(SourceShape.Triangle, 0.08, 0, true)] // taken as peak
        [InlineData(SourceShape.Square, -0.01, 0, false)]
        [InlineData(SourceShape.Triangle, 0.05, 0.06, false)] // amplitude + offset past 105 mA
        public void ValidatorChecksDcAndAcCurrents(SourceShape shape, double amplitude, double offset, bool valid)
        {
            // RMS mode makes sine amplitudes count as RMS; the plain DC cases show the limit is
            // 0.105 A, since 0.105 passes and 0.11 fails.
            var settings = new Ke6221Settings { Shape = shape, ApplyCurrentAmplitude = true, CurrentAmplitude = amplitude, CurrentDcOffset = offset, AcValueMode = AcValueMode.Rms };
            settings.ValidateModel();
            Assert.Equal(valid, settings.Errors.Count == 0);
        }

        [Theory]
        [InlineData(nameof(Ke622XSettingsBase.VoltageCompliance), 106)]
        [InlineData(nameof(Ke622XSettingsBase.Shape), 9)]
        [InlineData(nameof(Ke622XSettingsBase.Frequency), 0)]
        [InlineData(nameof(Ke622XSettingsBase.Phase), 361)]
        [InlineData(nameof(Ke622XSettingsBase.TriaxInnerShield), 9)]
        [InlineData(nameof(Ke622XSettingsBase.Range), 0.2)]
        public void ValidatorRejectsEachSettingOutOfItsLimits(string property, double value)
        {
            // Starting from settings with no errors means the single error after the change comes
            // from that one property.
            var settings = new Ke6221Settings { ApplyVoltageCompliance = true, ApplyShape = true, ApplyTriaxInnerShield = true, ApplyRange = true };
            settings.ValidateModel();
            Assert.Empty(settings.Errors);
            var member = typeof(Ke622XSettingsBase).GetProperty(property);
            // Enum properties get the integer turned into the enum type, so 9 becomes a value
            // outside the defined members.
            member.SetValue(settings, member.PropertyType.IsEnum ? Enum.ToObject(member.PropertyType, (int)value) : value);
            settings.ValidateModel();
            Assert.Single(settings.Errors);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SettingsEditorShowsAndEditsTheSettings(bool ac)
        {
            var settings = NewSettings(ac);
            // ShowProperties navigates the region to the settings view; the test then hands the
            // recorded navigation parameters to the view model as navigation would.
            settings.ShowProperties(host.Regions, settings);
            Assert.Equal("Ke622XSettingsView", host.Regions.Target);
            var viewModel = host.Resolve<Ke622XSettingsViewModel>();
            viewModel.OnNavigatedTo(new NavigationContext(host.Regions.Parameters));
            Assert.Same(settings, viewModel.Model);
            Assert.Equal(ac, viewModel.SupportsAc);
            Assert.Equal(new Enum[] { SourceShape.Dc, SourceShape.Sine, SourceShape.Triangle, SourceShape.Square }, viewModel.AvailableOutputShapes.Select(p => p.Value));

            // Turning on the toggle sets the common Apply flags, and the AC-only ones only when
            // the settings support AC.
            viewModel.ToggleOutputApplyIsChecked = true;
            Assert.True(viewModel.ToggleOutputApplyIsChecked);
            Assert.True(settings.ApplyCurrentAmplitude && settings.ApplyOutputEnabled && settings.ApplyTriaxInnerShield && settings.ApplyLowToEarthGround);
            Assert.Equal(ac, settings.ApplyShape && settings.ApplyAcValueMode && settings.ApplyFrequency && settings.ApplyCurrentDcOffset && settings.ApplyPhase);

            viewModel.ApplyAcValueMode = true;
            // The AC value mode can be set for a sine but not for a triangle, as the next
            // assertions show.
            viewModel.OutputShape = SourceShape.Triangle;
            Assert.False(viewModel.SetAcValueMode);
            viewModel.OutputShape = SourceShape.Sine;
            Assert.True(viewModel.SetAcValueMode);
            // 0.08 A on the sine shape goes past the limit, so the edit shows up as an error on
            // the settings.
            viewModel.Current = 0.08;
            Assert.NotEmpty(settings.Errors);
        }

        [Fact]
        public void Ke6220ConnectAppliesTheSettingsAndDisconnects()
        {
            var settings = new Ke6220Settings
            {
                ApplyRange = true, Range = 2e-5, ApplyAutoRangeEnabled = true, AutoRangeEnabled = true,
                ApplyVoltageCompliance = true, VoltageCompliance = 20, ApplyTriaxInnerShield = true, TriaxInnerShield = TriaxInnerShield.Guarded,
                ApplyLowToEarthGround = true, LowToEarthGround = true, ApplyCurrentAmplitude = true, CurrentAmplitude = 1e-3,
                ApplyOutputEnabled = true, OutputEnabled = true
            };
            // Simulated() returns settings aimed at the simulator, so connecting needs no
            // hardware.
            var driver = (Ke6220Driver)host.Drivers.Create("KI6220", settings.Simulated());
            var pane = MonitorPane.Attach(driver);
            var events = new List<string>();
            driver.ConnectionComplete += (s, e) => events.Add("connected");
            driver.DisconnectionComplete += (s, e) => events.Add("disconnected");

            driver.Connected = true;
            Assert.True(driver.AutoRangeEnabled);
            // 2e-5 was requested, but with auto-range on and a 1e-3 A amplitude the range ends at
            // 2e-3, as in the auto cases of RangeSnapsToTheValidRanges.
            Assert.Equal(2e-3, driver.Range, 15);
            Assert.Equal(20, driver.VoltageCompliance);
            Assert.Equal(TriaxInnerShield.Guarded, driver.TriaxInnerShield);
            Assert.True(driver.LowToEarthGround);
            Assert.Equal(1e-3, driver.CurrentAmplitude);
            Assert.True(driver.OutputEnabled);

            // A timer tick makes the monitor pane poll the driver, which fills the data channels
            // read below.
            pane.RefreshTimer.RaiseTick();
            Assert.Equal(2e-3, (double)driver.CurrentRangeDataChannel.Value, 15);
            Assert.Equal(1e-3, driver.CurrentAmplitudeDataChannel.Value);

            driver.Connected = false;
            // Each event fires once, connect before disconnect.
            Assert.Equal(new[] { "connected", "disconnected" }, events);
        }

        [Fact]
        public void Ke6221ConnectAppliesItsAcSettings()
        {
            var driver = host.Connected<Ke6221Driver>("KI6221", new Ke6221Settings
            {
                ApplyFrequency = true, Frequency = 2000, ApplyCurrentDcOffset = true, CurrentDcOffset = 1e-3, ApplyPhase = true, Phase = 90,
                ApplyShape = true, Shape = SourceShape.Sine, ApplyAcValueMode = true, AcValueMode = AcValueMode.Rms,
                ApplyCurrentAmplitude = true, CurrentAmplitude = 0.01, ApplyOutputEnabled = true, OutputEnabled = true
            });
            Assert.Equal(2000, driver.Frequency);
            Assert.Equal(1e-3, driver.CurrentDcOffset);
            Assert.Equal(90, driver.Phase);
            Assert.Equal(SourceShape.Sine, driver.Shape);
            // On the 6221 Function reads back the same wave that Shape set.
            Assert.Equal(SourceShape.Sine, driver.Function);
            Assert.Equal(AcValueMode.Rms, driver.AcValueMode);
            Assert.Equal(0.01, driver.CurrentAmplitude);
            Assert.True(driver.OutputEnabled);

            driver.MonitorPaneTemplate.RefreshTimer.RaiseTick();
            Assert.Equal(SourceShape.Sine, driver.ShapeDataChannel.Value);
            Assert.Equal(2000.0, driver.FrequencyDataChannel.Value);
        }

        [Fact]
        public void Ke6220ScriptedControlReachesTheSimulatedInstrument()
        {
            var driver = host.Connected<Ke6220Driver>("KI6220", new Ke6220Settings());
            // Amplitudes beyond ±0.105 A are clamped to that limit, keeping their sign.
            driver.CurrentAmplitude = 0.5;
            Assert.Equal(0.105, driver.CurrentAmplitude, 15);
            driver.CurrentAmplitude = -0.5;
            Assert.Equal(-0.105, driver.CurrentAmplitude, 15);

            driver.VoltageCompliance = 50;
            // 200 V is rejected and the earlier 50 V stays.
            driver.VoltageCompliance = 200;
            Assert.Equal(50, driver.VoltageCompliance);

            driver.TriaxInnerShield = TriaxInnerShield.Olow;
            driver.LowToEarthGround = true;
            Assert.Equal(TriaxInnerShield.Olow, driver.TriaxInnerShield);
            Assert.True(driver.LowToEarthGround);

            // Current with one argument sets the DC amplitude and turns the output on.
            driver.Current(2e-3);
            Assert.Equal(2e-3, driver.CurrentAmplitude);
            Assert.True(driver.OutputEnabled);
            driver.OutputEnabled = false;
            Assert.False(driver.OutputEnabled);
            // The simulator reports an empty status register.
            Assert.Equal(default(ScpiUtilities.StatusRegister), driver.Status);
        }

        [Fact]
        public void OnAnInstrumentNumbersAreWrittenWithADecimalPointInAnyCulture()
        {
            var instrument = new Instrument();
            // Both drivers share one Instrument, so Sent collects the commands of both.
            var ke6220 = host.Connected<Ke6220Driver>("KI6220", new Ke6220Settings(), instrument);
            var ke6221 = host.Connected<Ke6221Driver>("KI6221", new Ke6221Settings(), instrument);
            // The setters run inside WithCommaDecimals, yet every expected command below has a
            // decimal point.
            Instrument.WithCommaDecimals(() =>
            {
                ke6220.CurrentAmplitude = 1.5e-3;
                ke6220.Range = 2e-3;
                ke6220.VoltageCompliance = 1.5;
                ke6221.CurrentAmplitude = 2.5e-3;
                ke6221.Frequency = 2.5;
            });
            Assert.Contains("SOURce:CURRent 0.0015", instrument.Sent);
            Assert.Contains("SOURce:CURRent:RANGe 0.002", instrument.Sent);
            Assert.Contains("SOURce:CURRent:COMPliance 1.5", instrument.Sent);
            Assert.Contains("SOURce:CURRent 0.0025", instrument.Sent);
            Assert.Contains("SOURce:WAVE:FREQ 2.5", instrument.Sent);
        }

        [Theory]
        [InlineData(5e-6, false, 0, 2e-5)] // up to the next range
        [InlineData(0.1, false, 0, 0.1)] // the 100 mA range
        [InlineData(-0.01, false, 0, 0.02)] // a negative range: its magnitude
        [InlineData(0.1, true, 1e-3, 2e-3)] // auto: the amplitude's range
        [InlineData(0.1, true, -1e-3, 2e-3)] // auto: a negative amplitude's magnitude
        [InlineData(2e-9, true, -0.105, 0.1)]
        public void RangeSnapsToTheValidRanges(double range, bool autoRange, double amplitude, double expected)
        {
            var driver = host.Connected<Ke6220Driver>("KI6220", new Ke6220Settings());
            driver.Range = range;
            driver.AutoRangeEnabled = autoRange;
            // Amplitude is set last, so in the auto cases it decides the range.
            driver.CurrentAmplitude = amplitude;
            Assert.Equal(expected, driver.Range, 15);
        }

        [Fact]
        public void Ke6221ScriptedControlSetsTheWaveAndTheDcCurrent()
        {
            var driver = host.Connected<Ke6221Driver>("KI6221", new Ke6221Settings());
            // The arguments are amplitude, frequency, DC offset and phase, going by the
            // assertions; the call picks a sine and turns the output on.
            driver.Current(0.01, 2000, 1e-3, 90);
            Assert.Equal(SourceShape.Sine, driver.Shape);
            Assert.Equal(0.01, driver.CurrentAmplitude);
            Assert.Equal(2000, driver.Frequency);
            Assert.Equal(1e-3, driver.CurrentDcOffset);
            Assert.Equal(90, driver.Phase);
            Assert.True(driver.OutputEnabled);

            driver.Shape = SourceShape.Square;
            Assert.Equal(SourceShape.Square, driver.Function);

            // The one-argument call switches Shape to DC but leaves Function at Square, so the two
            // properties can differ.
            driver.Current(2e-3);
            Assert.Equal(SourceShape.Dc, driver.Shape);
            Assert.Equal(SourceShape.Square, driver.Function);
            Assert.Equal(2e-3, driver.CurrentAmplitude);
            Assert.True(driver.OutputEnabled);
        }

        [Fact]
        public void Ke6221OnAnInstrumentSourcesDcOnceChosenAfterAWave()
        {
            // The instrument answers the wave-function query with SIN, so the driver sees a wave
            // still set when DC is chosen.
            var instrument = new Instrument { Replies = { ["SOURce:WAVE:FUNCtion?"] = "SIN" } };
            var driver = host.Connected<Ke6221Driver>("KI6221", new Ke6221Settings(), instrument);
            driver.Shape = SourceShape.Sine;
            driver.Shape = SourceShape.Dc;
            driver.OutputEnabled = true;
            Assert.Equal(SourceShape.Dc, driver.Shape);
            // After choosing DC, turning the output on must not start the wave.
            Assert.DoesNotContain("SOURce:WAVE:INIT", instrument.Sent);
        }

        [Fact]
        public void Ke6221ConnectOnAnInstrumentKeepsTheDcOffsetThatTheAmplitudeResets()
        {
            var instrument = new Instrument();
            host.Connected<Ke6221Driver>("KI6221", new Ke6221Settings
            {
                ApplyCurrentDcOffset = true, CurrentDcOffset = 1e-3, ApplyCurrentAmplitude = true, CurrentAmplitude = 0.01
            }, instrument);
            // The last offset command sent still carries 0.001, so applying the amplitude does not
            // leave the offset reset.
            Assert.Equal("SOURce:WAVE:OFFSet 0.001", instrument.Sent.Last(c => c.StartsWith("SOURce:WAVE:OFFSet")));
        }

        [Theory]
        [InlineData("KI6220", false, false, "No change to instrument")]
        [InlineData("KI6220", true, true, "Disable output, Go to 0.002 A")]
        [InlineData("KI6221", true, false, "Disable output")]
        [InlineData("KI6221", false, true, "Go to 0.002 A")]
        public void FinishOperationDoesWhatItsDescriptionSays(string driverName, bool applyOutput, bool applyAmplitude, string description)
        {
            var settings = NewSettings(driverName == "KI6221");
            // The chained assignment sets all three flags true: the driver connects with output on
            // at 1e-3 A, so each finish action has an effect to undo.
            settings.ApplyCurrentAmplitude = settings.ApplyOutputEnabled = settings.OutputEnabled = true;
            settings.CurrentAmplitude = 1e-3;
            settings.ApplyOutputEnabledAtFinish = applyOutput;
            settings.ApplyCurrentAmplitudeAtFinish = applyAmplitude;
            settings.CurrentAmplitudeAtFinish = 2e-3;
            var driver = host.Connected<Ke622XDriverBase>(driverName, settings);

            var finish = driver.GetFinishOperation();
            // The description lists only the applied actions, output first, and says no change
            // when neither is applied.
            Assert.Equal(description, finish.Description);
            finish.Operation(CancellationToken.None);
            Assert.Equal(!applyOutput, driver.OutputEnabled);
            // The amplitude is read from the simulator, so the finish operation must reach the
            // device, not just the driver property.
            Assert.Equal(applyAmplitude ? 2e-3 : 1e-3, driver.SimulatorBase.CurrentAmplitude);
        }

        [Theory]
        [InlineData(typeof(Ke6220ConfigurationNode))]
        [InlineData(typeof(Ke6221ConfigurationNode))]
        public void NodeValidatesItsInstrumentAndSettingsAndCopies(Type nodeType)
        {
            var node = (Ke622XConfigurationNodeBase)Activator.CreateInstance(nodeType);
            node.ValidateModel();
            // A new node has valid default settings, so its only error is the missing instrument.
            Assert.Equal(new[] { McsPlatformResources.Instrument_NotSelected }, node.Errors.Select(e => e.ErrorMessage));

            node.SettingsBase.ApplyVoltageCompliance = true;
            node.SettingsBase.VoltageCompliance = 200;
            // Setting the instrument brings the errors up to date with no further ValidateModel
            // call, leaving only the 200 V compliance error.
            node.SelectedInstrument = new DeviceInfo("Source");
            Assert.StartsWith("Voltage compliance", Assert.Single(node.Errors).ErrorMessage);

            var copy = (Ke622XConfigurationNodeBase)node.CopyNode();
            // The copy is equal at first; Equals compares settings values, so changing the copy's
            // compliance makes it differ, and the original is left with its error.
            Assert.True(copy.Equals(node));
            copy.SettingsBase.VoltageCompliance = 20;
            Assert.False(copy.Equals(node));
            copy.ValidateModel();
            Assert.Empty(copy.Errors);
        }

        [Fact]
        public void Ke6220NodeScriptSetsTheBaseThenItsOwnSettings()
        {
            var node = new Ke6220ConfigurationNode
            {
                Settings = new Ke6220Settings { ApplyRange = true, ApplyAutoRangeEnabled = true, ApplyCurrentAmplitude = true, CurrentAmplitude = 1e-3, ApplyOutputEnabled = true, OutputEnabled = true },
                SelectedInstrument = new DeviceInfo("Source")
            };
            var script = new ScriptBuilder();
            node.BuildScript(script);
            // The node code only calls a subroutine named from the model and the node's address;
            // the settings commands go into that subroutine.
            var sub = $"ConfigureKI6220_{node.ScriptFriendlyAddress}";
            Assert.Equal(Lines($"Call {sub}()"), script.NodeCode.ToString());
            Assert.Equal(
                Lines("", $"Sub {sub}()", "    Source.Range = 0.1", "    Source.AutoRangeEnabled = False", "    Source.CurrentAmplitude = 0.001", "    Source.OutputEnabled = True", "End Sub"),
                script.Subroutines.ToString());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Ke6221NodeScriptDisarmsFirstThenSetsTheWave(bool ac)
        {
            var settings = new Ke6221Settings { ApplyTriaxInnerShield = true, TriaxInnerShield = TriaxInnerShield.Guarded };
            settings.ApplyFrequency = settings.ApplyCurrentDcOffset = settings.ApplyPhase = settings.ApplyShape = settings.ApplyAcValueMode = settings.ApplyCurrentAmplitude = ac;
            settings.Shape = SourceShape.Sine;
            settings.CurrentAmplitude = 0.01;
            var node = new Ke6221ConfigurationNode { Settings = settings, SelectedInstrument = new DeviceInfo("Source") };
            var script = new ScriptBuilder();
            node.BuildScript(script);

            // The disarm check always comes first in the 6221 subroutine, before any setting,
            // whether or not AC settings are applied.
            var lines = new List<string> { "", $"Sub ConfigureKI6221_{node.ScriptFriendlyAddress}()", "    If Source.IsArmed() Then", "        Source.DisarmWaveMode()", "    End If", "    Source.TriaxInnerShield = TriaxInnerShield.Guarded" };
            if (ac)
            {
                // Frequency 1000, offset 0 and phase 180 are the defaults, written because their
                // Apply flags are on though the values were never set.
                lines.AddRange(new[] { "    Source.Frequency = 1000", "    Source.CurrentDcOffset = 0", "    Source.Phase = 180", "    Source.Shape = SourceShape.Sine", "    Source.AcValueMode = AcValueMode.Rms", "    Source.CurrentAmplitude = 0.01" });
            }
            lines.Add("End Sub");
            Assert.Equal(Lines(lines.ToArray()), script.Subroutines.ToString());
        }
    }
}
