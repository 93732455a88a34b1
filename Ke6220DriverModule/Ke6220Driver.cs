/*
 * Drives a DC-only current source. Each read or write goes to the simulator or to the instrument
 * through SCPI query and write calls, chosen by IsSimulated. Frequency, phase, DC offset and AC
 * value mode throw, and Shape always reports DC. AddToMonitorPane creates the amplitude data
 * channel that the amplitude setter and RefreshDataChannelValues both write to. ApplySettings and
 * DoFinishOperations apply the optional values from the settings object.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Collections.Generic;
using PrisaDex.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.Views;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using FluentValidation;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Interfaces;

namespace PrisaDex
{
		[Scriptable]
		public class Ke6220Driver : Ke622XDriverBase, ISource
		{
				public const string CurrentAmplitudeDataChannelName = "CurrentAmplitude";

				private readonly IUserPreferences userPreferences;

				public Ke6220Driver(ICommunicator communicator, Func<Ke6220Settings> settingsFactory, Func<Ke622XSettingsBase, Ke6220Simulator> simulatorFactory, IDataFeedEngine dataFeedEngine, ILoggerFacade logger, IUserPreferences userPreferences)
						: base(communicator, settingsFactory, simulatorFactory, dataFeedEngine, logger)
				{
						// DriverName and IsAcSupported are get-only auto properties, so the
						// constructor is the only place they can be assigned.
						DriverName = "KI6220";
						Description = "Keithley 6220 DC current source";
						this.userPreferences = userPreferences;

						IsAcSupported = false;
				}

				#region Scriptable properties

				[Scriptable]
				public double CurrentAmplitude
				{
						get
						{
								ThrowIfNotConnected();

								// Throws first if disconnected. It then returns the simulator's
								// stored value or the instrument's reply parsed as a double.
								// Unlike the setter, it leaves the data channel alone;
								// RefreshDataChannelValues does that.
								return IsSimulated ? Simulator.CurrentAmplitude : Query<double>("SOURce:CURRent?");
						}
						set
						{
								ThrowIfNotConnected();

								// The channel gets the requested value before the device or
								// simulator does, so it changes even if the write then fails. The
								// channel is null until InstantiateDataChannels has run.
								CurrentAmplitudeDataChannel.UpdateCurrentValue(value);

								if (IsSimulated)
								{
										Simulator.CurrentAmplitude = value;
								}
								else
								{
										// InvariantCulture keeps '.' as the decimal mark, e.g.
										// 0.0015 A is sent as 'SOURce:CURRent 0.0015' even under a
										// locale that uses a comma.
										Write(string.Format(CultureInfo.InvariantCulture, "SOURce:CURRent {0}", value));
								}
						}
				}

				public DataChannel CurrentAmplitudeDataChannel { get; private set; }

				[Scriptable]
				public double CurrentDcOffset
				{
						get
						{
								throw new NotSupportedException();
						}
						set
						{
								throw new NotSupportedException();
						}
				}

				public override string DriverName { get; }

				public override string FriendlyName
				{
						get
						{
								return "Keithley 6220";
						}
				}

				[Scriptable]
				public double Frequency
				{
						get
						{
								throw new NotSupportedException();
						}
						set
						{
								throw new NotSupportedException();
						}
				}

				[Scriptable]
				public bool IsAcSupported { get; }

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

				public double MaxCurrent => base.MaxCurrent;

				[Scriptable]
				public double Phase
				{
						get
						{
								throw new NotSupportedException();
						}
						set
						{
								throw new NotSupportedException();
						}
				}

				[Scriptable]
				public SourceShape Shape
				{
						get
						{
								// The shape is fixed at DC, and the setter throws
								// InvalidOperationException for every value, Dc included.
								return SourceShape.Dc;
						}
						set
						{
								throw new InvalidOperationException();
						}
				}

				public List<SourceShape> AvailableSourceShapes
				{
						get
								{
										return new List<SourceShape>
										{
												SourceShape.Dc
										};
								}
						}

				[Scriptable]
				public AcValueMode AcValueMode
				{
						get
						{
								throw new NotSupportedException();
						}
						set
						{
								throw new NotSupportedException();
						}
				}

				#endregion

				public Ke6220Simulator Simulator => (Ke6220Simulator)SimulatorBase;

				private Ke6220Settings Ke6220Settings => (Ke6220Settings)Settings;

				public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
				{
						var templateId = templateService.AddTemplate(this);
						MonitorPaneTemplate = templateService.GetTemplate(templateId);

						// Must run before any amplitude write or refresh, because both use
						// CurrentAmplitudeDataChannel.
						InstantiateDataChannels();

						var driverMonitor = new Ke6220DriverMonitor(
								new ViewModels.Ke6220DriverMonitorViewModel(this, MonitorPaneTemplate, userPreferences));

						MonitorPaneTemplate.Header = $"Keithley 6220 DC Source (\"{Name}\")";
						MonitorPaneTemplate.EmbeddedView = driverMonitor;
						MonitorPaneTemplate.ValueVisible = true;
						MonitorPaneTemplate.StatusVisible = true;
						MonitorPaneTemplate.ConnectionSwitchEnabled = true;
				}

				[Scriptable]
				public void Current(double currentInAmps)
				{
						// Output is switched off while the level changes and back on afterwards.
						// After this call the output is always enabled, even if it was off before.
						OutputEnabled = false;

						CurrentAmplitude = currentInAmps;

						OutputEnabled = true;
				}

				[Scriptable]
				public void Current(double currentInAmps, double frequencyInHz, double dcOffsetInAmps, double phaseInDegrees)
				{
						throw new NotSupportedException();
				}

				protected override void DoFinishOperations(CancellationToken cancellationToken)
				{
						if (Ke6220Settings.ApplyCurrentAmplitudeAtFinish)
						{
								CurrentAmplitude = Ke6220Settings.CurrentAmplitudeAtFinish;
						}

						if (Ke6220Settings.ApplyOutputEnabledAtFinish)
						{
								OutputEnabled = Ke6220Settings.OutputEnabledAtFinish;
						}
				}

				protected override void ApplySettings()
				{
						base.ApplySettings();

						// Output is forced off before the amplitude is written. If
						// ApplyOutputEnabled is false, it stays off after ApplySettings returns.
						OutputEnabled = false;

						if (Ke6220Settings.ApplyCurrentAmplitude)
						{
								CurrentAmplitude = Ke6220Settings.CurrentAmplitude;
						}

						if (Ke6220Settings.ApplyOutputEnabled)
						{
								OutputEnabled = Ke6220Settings.OutputEnabled;
						}
				}

				protected override void InstantiateDataChannels()
				{
						CurrentAmplitudeDataChannel = new DataChannel(
								this.Name, CurrentAmplitudeDataChannelName, "Current amplitude", DataType.NumericalDouble, DataChannelRefreshInterval);

						CurrentAmplitudeDataChannel.IsDefault = true;

						DataChannels.Add(CurrentAmplitudeDataChannel.ChannelName, CurrentAmplitudeDataChannel);

						base.InstantiateDataChannels();
				}

				protected override void RefreshDataChannelValues()
				{
						// Returns quietly when disconnected, because the CurrentAmplitude getter
						// below calls ThrowIfNotConnected.
						if (!Connected)
						{
								return;
						}

						if (DataChannels == null)
						{
								return;
						}

						// When not simulated, this read queries the instrument on every refresh.
						CurrentAmplitudeDataChannel.UpdateCurrentValue(this.CurrentAmplitude);

						base.RefreshDataChannelValues();
				}
		}
}
