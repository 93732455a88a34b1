using System;
using System.ComponentModel;
using System.Windows;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Mvvm;

namespace PrisaDex.ViewModels
{
	/// <summary>
	/// View model for the KI2182 driver.
	/// </summary>
	public class Ke2182DriverMonitorViewModel : BindableBase
	{
		#region constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Ke2182DriverMonitorViewModel"/> class.
		/// </summary>
		/// <param name="driver">The driver we are getting readings from.</param>
		/// <param name="monitorPaneTemplate">The template containing this control.</param>
		/// <param name="userPreferences">Provides user settings and preferences.</param>
		public Ke2182DriverMonitorViewModel(Ke2182Driver driver, IMonitorPaneTemplate monitorPaneTemplate, IUserPreferences userPreferences)
		{
			// The view model only reads the driver's state and reacts to its events. It never
			// writes to the driver.
			model = driver;
			MonitorPaneTemplate = monitorPaneTemplate;
			// This is a strong subscription, removed again in
			// MonitorPaneTemplate_OnTemplateClosing. That handler is also where the weak
			// connection handlers below are released.
			MonitorPaneTemplate.TemplateClosing += MonitorPaneTemplate_OnTemplateClosing;
			this.userPreferences = userPreferences;

			// Weak subscriptions keep the long-lived driver from holding this view model alive.
			// They are still removed explicitly when the pane closes.
			WeakEventManager<Ke2182Driver, EventArgs>.AddHandler(model, nameof(model.ConnectionComplete), Model_ConnectionComplete);
			WeakEventManager<Ke2182Driver, EventArgs>.AddHandler(model, nameof(model.DisconnectionComplete), Model_DisconnectionComplete);

			//Set default values.
			SetNotConnectedValues();

			//Setup device event handlers.
			Utilities.AddWeakPropertyChangedHandler(model, Model_PropertyChanged);
			// Like the model handler, the data channel handlers are weak. They are not removed
			// when the template closes.
			AddDataChannelEventHandlers();
		}

		#endregion constructors

		#region properties

		/// <summary>
		/// Gets a value indicating whether this device is connected.
		/// </summary>
		public bool Connected => model.Connected;

		/// <summary>
		/// Gets a string representing this measurement (Voltage).
		/// </summary>
		public string Measurement { get; private set; }

		/// <summary>
		/// Gets a value indicating whether or not measurement auto range is selected.
		/// </summary>
		public bool MeasurementAutoRangeEnabled { get; private set; }

		/// <summary>
		/// Gets the measurement range.
		/// </summary>
		public string MeasurementRange { get; private set; }

		/// <summary>
		/// Gets the monitor pane template.
		/// </summary>
		protected IMonitorPaneTemplate MonitorPaneTemplate { get; }

		#endregion properties

		#region internal and private methods

		/// <summary>
		/// Formats a value in engineering notation using the given significant digits and units.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="significantDigits">The significant digits.</param>
		/// <param name="units">The units.</param>
		/// <returns>The formatted value string.</returns>
		protected string FormatValue(double value, int significantDigits, string units)
		{
			// The unit string goes directly after the prefixed number, so callers pass only the
			// bare unit symbol, such as "V".
			return value.ToEngineeringNotationWithUnitPrefix(significantDigits, EngineeringNotationWithUnitPrefix.OptionFlags.AddPrefixSpace) + units;
		}

		/// <summary>
		/// Adds data channel event handlers.
		/// </summary>
		private void AddDataChannelEventHandlers()
		{
			// Don't add handlers in design mode or if model null.
			if (model == null)
			{
				// Returning here leaves the pane showing the placeholders set by
				// SetNotConnectedValues.
				return;
			}

			// Only the measurement and range channels are observed. A reading change updates the
			// pane value; a range change also re-evaluates the status.
			Utilities.AddWeakPropertyChangedHandler(model.MeasurementDataChannel, MeasurementDataChannel_PropertyChanged);
			Utilities.AddWeakPropertyChangedHandler(model.MeasurementRangeDataChannel, MeasurementRangeDataChannel_PropertyChanged);
		}

		/// <summary>
		/// Sets fields to a default not connected state.
		/// </summary>
		private void SetNotConnectedValues()
		{
			// None of these setters raises a change notification. Model_DisconnectionComplete
			// raises them for all properties afterwards, and the constructor runs before any
			// binding exists.
			MonitorPaneTemplate.Status = "Not connected";
			MeasurementAutoRangeEnabled = false;
			SetNotEnabledValues();
		}

		/// <summary>
		/// Sets fields to a default not enabled state.
		/// </summary>
		private void SetNotEnabledValues()
		{
			// "--" is the placeholder shown whenever there is no valid reading. Measurement is
			// only ever set to this value.
			MonitorPaneTemplate.Value = "--";
			Measurement = "--";
			MeasurementRange = "--";
		}

		/// <summary>
		/// Updates the status label based on the value of the status event register.
		/// </summary>
		private void UpdateStatus()
		{
			// Overflow is checked first and takes precedence over the limit flags. When both limit
			// bits are set, High limit wins over Low limit. Any state other than overflow clears
			// the fault.
			try
			{
				// Voltage measure overload exceeded (no limit defined)...
				if ((model.LastMeasurementEventRegister & (Ke2182Driver.MeasurementStatusRegisterFlags.Overflow)) != 0)
				{
					// MeasurementDataChannel_PropertyChanged compares against the same "Fault"
					// literal to stop overwriting the value, so the two must stay in sync.
					MonitorPaneTemplate.Status = "Fault";
					MonitorPaneTemplate.SetFault("The measured voltage is too high for the current range");
					// The pane shows the flag's description in place of a reading. New readings do
					// not replace it while Status stays "Fault".
					MonitorPaneTemplate.Value = Ke2182Driver.MeasurementStatusRegisterFlags.Overflow.GetDescription();
				}
				else
				{
					// system is not faulted...
					MonitorPaneTemplate.ClearFault();

					// High limit test failed...
					if ((model.LastMeasurementEventRegister & (Ke2182Driver.MeasurementStatusRegisterFlags.HighLimit1)) != 0)
					{
						MonitorPaneTemplate.Status = "High limit";
						MonitorPaneTemplate.StatusTooltip = "The measured voltage is a above the selected high voltage limit";
					}
					// Low limit test failed...
					else if ((model.LastMeasurementEventRegister & (Ke2182Driver.MeasurementStatusRegisterFlags.LowLimit1)) != 0)
					{
						MonitorPaneTemplate.Status = "Low limit";
						MonitorPaneTemplate.StatusTooltip = "The measured voltage is a below the selected low voltage limit";
					}
					// all good...
					else
					{
						MonitorPaneTemplate.Status = "OK";
						MonitorPaneTemplate.StatusTooltip = string.Empty;
					}
				}
			}
			catch (Exception e)
			{
				// This runs from event handlers, so exceptions are reported to the pane instead of
				// propagating back into the driver.
				MonitorPaneTemplate.ReportMonitorPaneOperationException(e, "KI2182 monitor pane error updating status");
			}
		}

		#endregion internal and private methods

		#region event handlers

		/// <summary>
		/// Called when the monitor pane template is closing.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void MonitorPaneTemplate_OnTemplateClosing(object sender, EventArgs e)
		{
			// Only the template and connection handlers are removed here. The property-changed
			// handlers are weak and are left to lapse.
			MonitorPaneTemplate.TemplateClosing -= MonitorPaneTemplate_OnTemplateClosing;
			WeakEventManager<Ke2182Driver, EventArgs>.RemoveHandler(model, nameof(model.ConnectionComplete), Model_ConnectionComplete);
			WeakEventManager<Ke2182Driver, EventArgs>.RemoveHandler(model, nameof(model.DisconnectionComplete), Model_DisconnectionComplete);
		}

		/// <summary>
		/// Called when the measurement data channel property changed.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
		private void MeasurementDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			try
			{
				// All other channel property notifications are ignored.
				if (e.PropertyName != "Value")
				{
					return;
				}

				// A null or non-double value, such as a cleared channel, leaves the last shown
				// reading in place.
				if (!(model.MeasurementDataChannel.Value is double value))
				{
					return;
				}

				// While faulted, the pane keeps the overflow text instead of the reading.
				if (MonitorPaneTemplate.Status == "Fault")
				{
					return;
				}

				// Digits are read from the preferences on every reading, so a preference change
				// appears with the next value.
				MonitorPaneTemplate.Value = this.FormatValue(value, userPreferences.PreferredVoltageDigits, "V");
			}
			catch (Exception exception)
			{
				MonitorPaneTemplate.ReportMonitorPaneOperationException(exception, "KI2182 monitor pane error updating measurement data channel");
			}
		}

		/// <summary>
		/// Called when the measurement range data channel property changed.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
		private void MeasurementRangeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != "Value")
			{
				return;
			}

			try
			{
				if (!(model.MeasurementRangeDataChannel.Value is double range))
				{
					return;
				}

				// The range always shows 2 significant digits, whatever the voltage digits
				// preference.
				MeasurementRange = this.FormatValue(range, units: "V", significantDigits: 2);
				// A range change can set or clear an overflow, so the status is re-evaluated
				// before the view is notified.
				UpdateStatus();

				this.RaisePropertyChanged(nameof(MeasurementRange));
			}
			catch (Exception exception)
			{
				MonitorPaneTemplate.ReportMonitorPaneOperationException(exception, "KI212 monitor pane error updating measurement range data channel");
			}
		}

		/// <summary>
		/// Handles the PropertyChanged event of the model control.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
		private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			try
			{
				// Notifications arriving while disconnected are ignored, so they cannot overwrite
				// the not-connected placeholders.
				if (!model.Connected)
				{
					return;
				}

				switch (e.PropertyName)
				{
					case nameof(model.LastMeasureAutoRangeEnabled):
						MeasurementAutoRangeEnabled = model.LastMeasureAutoRangeEnabled;
						this.RaisePropertyChanged(nameof(MeasurementAutoRangeEnabled));
						break;

					case nameof(model.LastMeasurementEventRegister):
						UpdateStatus();
						break;
				}
			}
			catch (Exception exception)
			{
				MonitorPaneTemplate.ReportMonitorPaneOperationException(exception, "KI2182 monitor pane error when processing model property changed");
			}
		}

		/// <summary>
		/// Processes model connection complete.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void Model_ConnectionComplete(object sender, EventArgs e)
		{
			// Connected is computed from the driver, so its change has to be raised by hand.
			this.RaisePropertyChanged(nameof(Connected));
			UpdateStatus();
		}

		/// <summary>
		/// Processes model disconnection complete.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void Model_DisconnectionComplete(object sender, EventArgs e)
		{
			SetNotConnectedValues();
			// A null property name tells bindings that every property changed, which refreshes all
			// the placeholders at once.
			this.RaisePropertyChanged(null);
			// Any overflow fault from the last session is cleared, so a disconnected pane never
			// reports a fault.
			MonitorPaneTemplate.ClearFault();
		}

		#endregion event handlers

		#region fields

		/// <summary>
		/// The user preferences.
		/// </summary>
		private readonly IUserPreferences userPreferences;

		/// <summary>
		/// The driver model.
		/// </summary>
		private readonly Ke2182Driver model;

		#endregion fields
	}
}
