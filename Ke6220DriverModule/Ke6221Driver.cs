/*
 * Drives an AC and DC current source. Each property reads or writes the simulator or the
 * instrument through SCPI query and write calls, chosen by IsSimulated. The amplitude, offset,
 * frequency, phase, shape and AC value mode setters push new values into data channels that
 * InstantiateDataChannels creates. RefreshDataChannelValues reads every property back into those
 * channels while connected. Shape is kept in a field, and only non-DC shapes reach the instrument
 * through Function. Enabling the output with a non-DC shape arms and starts the wave in SetOutput.
 */
using PrisaDex.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.Views;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Communicators;
using System;
using System.Globalization;
using System.Threading;
using FluentValidation;
using FluentValidation.Results;
using PrisaDex.MLInfrastructure.Interfaces;
using System.Collections.Generic;
using MCSPlatformCommon.Interfaces;

namespace PrisaDex
{
		[Scriptable]
		public class Ke6221Driver : Ke622XDriverBase, ISource
		{
				public const string CurrentAmplitudeDataChannelName = "CurrentAmplitude";
				public const string CurrentDcOffsetDataChannelName = "CurrentOffset";
				public const string FrequencyDataChannelName = "Frequency";
				public const string PhaseDataChannelName = "Phase";
				public const string ShapeDataChannelName = "Shape";
				public const string AcValueModeDataChannelName = "AC Value Mode";

				private readonly IUserPreferences userPreferences;

				public Ke6221Driver(ICommunicator communicator, Func<Ke6221Settings> settingsFactory, Func<Ke622XSettingsBase, Ke6221Simulator> simulatorFactory, IDataFeedEngine dataFeedEngine, ILoggerFacade logger, IUserPreferences userPreferences)
						: base(communicator, settingsFactory, simulatorFactory, dataFeedEngine, logger)
				{
						DriverName = "KI6221";
						Description = "Keithley 6221 DC and AC current source";
						this.userPreferences = userPreferences;

						IsAcSupported = true;
				}

				#region Scriptable properties

				[Scriptable]
				public double CurrentAmplitude
				{
						get
						{
								ThrowIfNotConnected();

								return IsSimulated ? Simulator.CurrentAmplitude : Query<double>("SOURce:CURRent?");
						}
						set
						{
								ThrowIfNotConnected();

								// Relies on InstantiateDataChannels having created the channel.
								CurrentAmplitudeDataChannel.UpdateCurrentValue(value);

								if (IsSimulated)
								{
										Simulator.CurrentAmplitude = value;
								}
								else
								{
										// After this write, the offset setter sends 0 and updates
										// the offset channel, so an offset set earlier, e.g. 0.002
										// A, reads back as 0. The simulated branch leaves
										// Simulator.Offset unchanged.
										Write(string.Format(CultureInfo.InvariantCulture, "SOURce:CURRent {0}", value));

										// Keithley behavior is that the DC offset gets reset when amplitude is set directly
										CurrentDcOffset = 0;
								}
						}
				}

				public DataChannel CurrentAmplitudeDataChannel { get; private set; }

				[Scriptable]
				public double CurrentDcOffset
				{
						get
						{
								ThrowIfNotConnected();

								return IsSimulated ? Simulator.Offset : Query<double>("SOURce:WAVE:OFFSet?");
						}
						set
						{
								ThrowIfNotConnected();

								CurrentDcOffsetDataChannel.UpdateCurrentValue(value);

								if (IsSimulated)
								{
										Simulator.Offset = value;
								}
								else
								{
										Write(string.Format(CultureInfo.InvariantCulture, "SOURce:WAVE:OFFSet {0}", value));
								}
						}
				}

				public DataChannel CurrentDcOffsetDataChannel { get; private set; }

				public override string DriverName { get; }

				public override string FriendlyName
				{
						get 
						{
								return "Keithley 6221";
						}
				}

				[Scriptable]
				public double Frequency
				{
						get
						{
								ThrowIfNotConnected();

								return IsSimulated ? Simulator.Frequency : Query<double>("SOURce:WAVE:FREQ?");
						}
						set
						{
								ThrowIfNotConnected();

								FrequencyDataChannel.UpdateCurrentValue(value);

								if (IsSimulated)
								{
										Simulator.Frequency = value;
								}
								else
								{
										Write(string.Format(CultureInfo.InvariantCulture, "SOURce:WAVE:FREQ {0}", value));
								}
						}
				}

				public DataChannel FrequencyDataChannel { get; private set; }

				[Scriptable]
				public SourceShape Function
				{
						get
						{
								ThrowIfNotConnected();

								return IsSimulated ? Simulator.Function : Query<string>("SOURce:WAVE:FUNCtion?").FromScpi<SourceShape>();
						}
						set
						{
								ThrowIfNotConnected();

								// The channel gets the enum's name, e.g. "Sine", before any
								// branch. It changes even for DC on the instrument, where nothing
								// is written.
								this.ShapeDataChannel.UpdateCurrentValue(value.ToString());

								if (IsSimulated)
								{
										Simulator.Function = value;
								}
								else if (value == SourceShape.Dc)
								{
										// Ignore
										return;
								}
								else
								{
										string scpiName = value.ToScpi();
										Write("SOURce:WAVE:FUNCtion " + scpiName);
								}
						}
				}


				[Scriptable]
				public bool IsAcSupported { get; }

				public Ke6221Settings Ke6221Settings => (Ke6221Settings)Settings;

				[Scriptable]
				public double MaxFrequency
				{
						get
						{
								// 100 kHz
								return Ke622XSettingsBase.MaxFrequencyLimit;
						}
				}

				[Scriptable]
				public double MinFrequency
				{
						get
						{
								// 1 mHz
								return Ke622XSettingsBase.MinFrequencyLimit;
						}
				}

				[Scriptable]
				public double Phase
				{
						get
						{
								ThrowIfNotConnected();

								return IsSimulated ? Simulator.Phase : Query<double>("SOURce:WAVE:PMARk?");
						}
						set
						{
								ThrowIfNotConnected();

								PhaseDataChannel.UpdateCurrentValue(value);

								if (IsSimulated)
								{
										Simulator.Phase = value;
								}
								else
								{
										Write(string.Format(CultureInfo.InvariantCulture, "SOURce:WAVE:PMARk {0}", value));
								}
						}
				}

				public DataChannel PhaseDataChannel { get; private set; }

				[Scriptable]
				public SourceShape Shape
				{
						get
						{
								ThrowIfNotConnected();

								// On the instrument, a stored Dc is answered without a query. Any
								// other stored shape is read back live through Function, so the
								// instrument's reported waveform is returned rather than the
								// field.
								return IsSimulated ? Simulator.Shape : shape == SourceShape.Dc ? shape : this.Function;
						}
						set
						{
								ThrowIfNotConnected();

								if (IsSimulated)
								{
										Simulator.Shape = value;
								}

								// Updated in both modes, because the real-device getter uses it to
								// decide when to report Dc.
								shape = value;

								ShapeDataChannel.UpdateCurrentValue(value.ToString());

								// Dc stops here, so the instrument keeps its previous waveform
								// function; only the field and the channel record DC.
								if (value == SourceShape.Dc)
								{
										return;
								}

								Function = value;
						}
				}

				public List<SourceShape> AvailableSourceShapes
				{
						get
						{
								return new List<SourceShape>
								{
										SourceShape.Dc,
										SourceShape.Sine,
										SourceShape.Triangle,
										SourceShape.Square
								};
						}
				}

				public DataChannel ShapeDataChannel { get; private set; }

				[Scriptable]
				public AcValueMode AcValueMode
				{
						get
						{
								ThrowIfNotConnected();

								// The mode is held only in this field. No instrument command or
								// simulator value is written for it, and the getter does not check
								// AC support.
								return acValueMode;
						}
						set
						{
								ThrowIfNotConnected();
								ThrowIfAcNotSupported();

								AcValueModeDataChannel.UpdateCurrentValue(value.ToString());

								acValueMode = value;
						}
				}

				public DataChannel AcValueModeDataChannel { get; private set; }

				private AcValueMode acValueMode;

				private SourceShape shape;

				#endregion

				public Ke6221Simulator Simulator => (Ke6221Simulator)SimulatorBase;

				/// <summary>
				/// Separate from CurrentAmplitude: it uses the waveform amplitude command, and its
				/// setter neither updates a data channel nor zeroes the DC offset.
				/// </summary>
				public double WaveAmplitude
				{
						get
						{
								ThrowIfNotConnected();

								return IsSimulated ?
										Simulator.WaveAmplitude: 
										Query<double>("SOURce:WAVE:AMPLitude?");
						}
						set
						{
								ThrowIfNotConnected();

								if (IsSimulated)
								{
										// The simulator stores the value as both wave and current
										// amplitude, so a later CurrentAmplitude read in
										// simulation returns it.
										Simulator.WaveAmplitude = value;
										Simulator.CurrentAmplitude = value;
								}
								else
								{
										Write(string.Format(CultureInfo.InvariantCulture, "SOURce:WAVE:AMPLitude {0}", value));
								}
						}
				}

				public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
				{
						var templateId = templateService.AddTemplate(this);
						MonitorPaneTemplate = templateService.GetTemplate(templateId);

						InstantiateDataChannels();

						var driverMonitor = new Ke6221DriverMonitor(new ViewModels.Ke6221DriverMonitorViewModel(this, MonitorPaneTemplate, userPreferences));

						MonitorPaneTemplate.Header = $"Keithley 6221 AC/DC Source (\"{Name}\")";
						MonitorPaneTemplate.EmbeddedView = driverMonitor;
						MonitorPaneTemplate.ValueVisible = true;
						MonitorPaneTemplate.StatusVisible = true;
						MonitorPaneTemplate.ConnectionSwitchEnabled = true;
				}

				[Scriptable]
				public void Current(double currentInAmps)
				{
						OutputEnabled = false;
						// Setting Dc first makes Shape report DC. On the instrument this leaves
						// the waveform function as it was before the amplitude write.
						Shape = SourceShape.Dc;
						CurrentAmplitude = currentInAmps;
						OutputEnabled = true;
				}

				[Scriptable]
				public void Current(double currentInAmps, double frequencyInHz, double dcOffsetInAmps, double phaseInDegrees)
				{
						// Output is disabled, the sine parameters are written, and then the wave
						// is armed and started. WaveAmplitude is used instead of CurrentAmplitude,
						// so the offset written afterwards is not zeroed.
						OutputEnabled = false;
						Shape = SourceShape.Sine;
						WaveAmplitude = currentInAmps;
						Frequency = frequencyInHz;
						CurrentDcOffset = dcOffsetInAmps;
						Phase = phaseInDegrees;
						InitiateWave();
				}

				// In AC mode, need to initiate wave mode
				public override void SetOutput(bool value)
				{
						// Asking for the state the output already has returns before any arming,
						// disarming or base call.
						if (OutputEnabled == value)
						{
								return;
						}

						// Only initiate if shape
						if (value && Shape != SourceShape.Dc)
						{
								InitiateWave();
						}
						// Must be disarmed if output is disabled (note that this also helps Simulator.OutputResistance work correctly because the wave output changes to a DC mode in simulation)
						else if (IsArmed())
						{
								DisarmWaveMode();
						}

						// The base output change runs last, after the wave has been armed and
						// initiated, or disarmed.
						base.SetOutput(value);
				}

				[Scriptable]
				public void DisarmWaveMode()
				{
						Write("SOURce:WAVE:ABORt");
				}

				[Scriptable]
				public bool IsArmed()
				{
						return Query("SOURce:WAVE:ARM?").FromScpi();
				}

				protected override void DoFinishOperations(CancellationToken cancellationToken)
				{
						if (Ke6221Settings.ApplyCurrentAmplitudeAtFinish)
						{
								CurrentAmplitude = Ke6221Settings.CurrentAmplitudeAtFinish;
						}

						if (Ke6221Settings.ApplyOutputEnabledAtFinish)
						{
								OutputEnabled = Ke6221Settings.OutputEnabledAtFinish;
						}
				}

				protected override void ApplySettings()
				{
						base.ApplySettings();

						// Order matters. Shape comes before the amplitude, and the offset comes
						// after it because the amplitude setter zeroes the offset on the
						// instrument. Output is set last.
						if (Ke6221Settings.ApplyFrequency)
						{
								Frequency = Ke6221Settings.Frequency;
						}

						if (Ke6221Settings.ApplyPhase)
						{
								Phase = Ke6221Settings.Phase;
						}

						if (Ke6221Settings.ApplyShape)
						{
								Shape = Ke6221Settings.Shape;
						}

						if (Ke6221Settings.ApplyAcValueMode)
						{
								// Would throw through ThrowIfAcNotSupported if IsAcSupported were
								// false; this driver sets it true in the constructor.
								AcValueMode = Ke6221Settings.AcValueMode;
						}

						if (Ke6221Settings.ApplyCurrentAmplitude)
						{
								CurrentAmplitude = Ke6221Settings.CurrentAmplitude;
						}

						if (Ke6221Settings.ApplyCurrentDcOffset)
						{
								CurrentDcOffset = Ke6221Settings.CurrentDcOffset;
						}

						if (Ke6221Settings.ApplyOutputEnabled)
						{
								OutputEnabled = Ke6221Settings.OutputEnabled;
						}
				}

				protected override void InstantiateDataChannels()
				{
						this.FrequencyDataChannel = new DataChannel(this.Name, Ke6221Driver.FrequencyDataChannelName, Ke6221Driver.FrequencyDataChannelName, DataType.Numerical, DataChannelRefreshInterval);
						this.DataChannels.Add(FrequencyDataChannel.ChannelName, FrequencyDataChannel);

						this.PhaseDataChannel = new DataChannel(this.Name, Ke6221Driver.PhaseDataChannelName, Ke6221Driver.PhaseDataChannelName, DataType.Numerical, DataChannelRefreshInterval);
						this.DataChannels.Add(PhaseDataChannel.ChannelName,PhaseDataChannel);

						this.ShapeDataChannel = new DataChannel(this.Name, Ke6221Driver.ShapeDataChannelName, Ke6221Driver.ShapeDataChannelName, DataType.Text, DataChannelRefreshInterval); 
						this.DataChannels.Add(ShapeDataChannel.ChannelName, ShapeDataChannel);

						CurrentAmplitudeDataChannel = new DataChannel(
								this.Name, CurrentAmplitudeDataChannelName, "Current amplitude", DataType.NumericalDouble, DataChannelRefreshInterval);
						// The amplitude channel is the default one, as in the DC-only driver.
						CurrentAmplitudeDataChannel.IsDefault = true;
						this.DataChannels.Add(CurrentAmplitudeDataChannel.ChannelName, CurrentAmplitudeDataChannel);

						CurrentDcOffsetDataChannel = new DataChannel(
								this.Name, CurrentDcOffsetDataChannelName, "Current DC offset", DataType.NumericalDouble, DataChannelRefreshInterval);
						this.DataChannels.Add(CurrentDcOffsetDataChannel.ChannelName, CurrentDcOffsetDataChannel);

						AcValueModeDataChannel = new DataChannel(
								this.Name, AcValueModeDataChannelName, "AC Mode", DataType.Text, DataChannelRefreshInterval);
						this.DataChannels.Add(AcValueModeDataChannel.ChannelName, AcValueModeDataChannel);


						base.InstantiateDataChannels();
				}

				protected override void RefreshDataChannelValues()
				{
						// Skips refreshing while disconnected, since every getter below calls
						// ThrowIfNotConnected.
						if (!Connected)
						{
								return;
						}

						if (this.DataChannels == null)
						{
								return;
						}

						// On the instrument, each refresh sends one query per property, with Shape
						// querying only when its stored value is not Dc; AcValueMode just reads
						// the field. Shape and AcValueMode are passed here as enum values, whereas
						// their setters pass ToString() text.
						this.FrequencyDataChannel.UpdateCurrentValue(this.Frequency);
						this.PhaseDataChannel.UpdateCurrentValue(this.Phase);
						this.ShapeDataChannel.UpdateCurrentValue(this.Shape);
						this.CurrentAmplitudeDataChannel.UpdateCurrentValue(this.CurrentAmplitude);
						this.CurrentDcOffsetDataChannel.UpdateCurrentValue(this.CurrentDcOffset);
						this.AcValueModeDataChannel.UpdateCurrentValue(this.AcValueMode);

						base.RefreshDataChannelValues();
				}

				// Triggers an exception if AC properties/methods are invoked on driver
				// instances that don't support AC (e.g. 6220).
				protected void ThrowIfAcNotSupported()
				{
						if (!IsAcSupported)
						{
								throw new NotSupportedException("Instrument does not support AC operations");
						}
				}

				private void ArmWaveMode()
				{
						Write("SOURce:WAVE:ARM");
				}

				/// <summary>
				/// ARM and INIT are both sent through Write in either mode. Only in simulation is
				/// OutputEnabled also set, between the two.
				/// </summary>
				private void InitiateWave()
				{
						ArmWaveMode();

						if (IsSimulated)
						{
								OutputEnabled = true;
						}

						Write("SOURce:WAVE:INIT");
				}
		}
}
