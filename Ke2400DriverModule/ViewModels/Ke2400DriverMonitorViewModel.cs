/*
 * View model for a monitor pane that shows the live state of a SourceMeter driver. The constructor
 * subscribes weakly to the driver's connection events, its property changes and four data
 * channels, then fills every display field with placeholders. Data channel handlers format numeric
 * values, choosing units and digit counts from the last source mode or measure function and the
 * user's preferences. The model handler mirrors output, auto-range, compliance and terminal state
 * only while connected. Disconnection resets the display, and closing the pane template removes
 * the connection event handlers and its own closing handler.
 */
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Mvvm;
using System;
using System.ComponentModel;
using System.Windows;

namespace PrisaDex.ViewModels
{
    public class Ke2400DriverMonitorViewModel : BindableBase
    {
        private readonly IUserPreferences userPreferences;
        private readonly Ke2400Driver model;
        /// <summary>
        /// Backing field for OutputEnabled; Model_PropertyChanged and SetNotConnectedValues write
        /// it directly so that mirroring the driver never goes back through the setter and writes
        /// to the driver.
        /// </summary>
        private bool outputEnabled;

        public Ke2400DriverMonitorViewModel(Ke2400Driver driver, IMonitorPaneTemplate monitorPaneTemplate,
            IUserPreferences userPreferences)
        {
            model = driver;

            MonitorPaneTemplate = monitorPaneTemplate;
            MonitorPaneTemplate.TemplateClosing += MonitorPaneTemplate_OnTemplateClosing;

            this.userPreferences = userPreferences;

            WeakEventManager<Ke2400Driver, EventArgs>.AddHandler(model, nameof(model.ConnectionComplete), Model_ConnectionComplete);
            WeakEventManager<Ke2400Driver, EventArgs>.AddHandler(model, nameof(model.DisconnectionComplete), Model_DisconnectionComplete);

            // Placeholders are set before the property and data channel handlers are added, so the
            // pane shows "--" until the first data arrives.
            SetNotConnectedValues();

            model.AddWeakPropertyChangedHandler(Model_PropertyChanged);
            AddDataChannelEventHandlers();
        }

        //=============================================================================
        // Properties

        public bool OutputEnabled
        {
            get { return outputEnabled; }
            set
            {
                try
                {
                    // The chained assignment stores the value locally first and then writes it to
                    // the driver; if the driver write throws, the local field already holds the
                    // new value, and the pane reports the error and disconnects.
                    model.OutputEnabled = outputEnabled = value;
                }
                catch (Exception ex)
                {
                    MonitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(ex, "KI2400 monitor pane error setting output enabled");
                }
            }
        }

        public bool Connected
        {
            get { return model.Connected; }
        }

        /// <summary>
        /// These auto-properties raise no change notification themselves; each handler that sets
        /// one raises it by name afterwards, and after disconnection a single null notification
        /// refreshes them all.
        /// </summary>
        public bool InCompliance
        {
            get;
            private set;
        }

        public string SourceAmplitude
        {
            get;
            private set;
        }

        public string Measurement
        {
            get;
            private set;
        }

        public bool MeasurementAutoRangeEnabled
        {
            get;
            private set;
        }

        public string MeasurementRange
        {
            get;
            private set;
        }

        public bool SourceAutoRangeEnabled
        {
            get;
            private set;
        }

        public string SourceRange
        {
            get;
            private set;
        }

        public string Terminals
        {
            get;
            private set;
        }

        protected IMonitorPaneTemplate MonitorPaneTemplate { get; }
        
        /// <summary>
        /// Converts to engineering notation with a unit prefix, rounded to the requested digits,
        /// then appends the unit; if the conversion yields null, the result is just the unit
        /// string.
        /// </summary>
        protected string FormatValue(double value, int significantDigits, string units)
        {
            return value.ToEngineeringNotationWithUnitPrefix(significantDigits,
                EngineeringNotationWithUnitPrefix.OptionFlags.RoundedToRequestedDigitsMask)?.ToString() + units;
        }

        private void AddDataChannelEventHandlers()
        {
            // Without a driver no data channel handlers are added, and the fields keep their
            // placeholder values.
            if (model == null)
                return;

            model.SourceAmplitudeDataChannel.AddWeakPropertyChangedHandler(SourceAmplitudeDataChannel_PropertyChanged);
            model.MeasurementDataChannel.AddWeakPropertyChangedHandler(MeasurementDataChannel_PropertyChanged);
            model.MeasurementRangeDataChannel.AddWeakPropertyChangedHandler(MeasurementRangeDataChannel_PropertyChanged);
            model.SourceRangeDataChannel.AddWeakPropertyChangedHandler(SourceRangeDataChannel_PropertyChanged);
        }

        /// <summary>
        /// Resets the auto-range flags, placeholders and output state without raising
        /// notifications; callers raise them as needed.
        /// </summary>
        private void SetNotConnectedValues()
        {
            MonitorPaneTemplate.Status = "Not connected";
            MeasurementAutoRangeEnabled = false;
            SourceAutoRangeEnabled = false;
            SetNotEnabledValues();
            // The field is written rather than the property, so resetting the display does not
            // send "output off" to the driver.
            outputEnabled = false;
        }

        private void SetNotEnabledValues()
        {
            MonitorPaneTemplate.Value = "--";
            SourceAmplitude = "--";
            Measurement = "--";
            MeasurementRange = "--";
            SourceRange = "--";
            Terminals = "--";
        }

        //=============================================================================
        // Event Handlers

        private void MonitorPaneTemplate_OnTemplateClosing(object sender, EventArgs e)
        {
            // Unsubscribing itself first means a repeated closing event does not run this cleanup
            // again.
            MonitorPaneTemplate.TemplateClosing -= MonitorPaneTemplate_OnTemplateClosing;
            WeakEventManager<Ke2400Driver, EventArgs>.RemoveHandler(model, nameof(model.ConnectionComplete), Model_ConnectionComplete);
            WeakEventManager<Ke2400Driver, EventArgs>.RemoveHandler(model, nameof(model.DisconnectionComplete), Model_DisconnectionComplete);
        }

        private void SourceAmplitudeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes of the channel's Value are shown; changes of any other property are
            // ignored.
            if (e.PropertyName != "Value")
                return;

            try
            {
                // "as double?" gives null when the value is not a boxed double, and the handler
                // then leaves the display unchanged.
                var value = model.SourceAmplitudeDataChannel.Value as double?;
                if (value.HasValue == false)
                    return;

                // Voltage source mode gives "V" with the preferred voltage digits; any other mode
                // is treated as current, giving "A" with the current digits.
                string units = (model.LastSourceMode == SourceMode.Voltage) ? "V" : "A";
                int digits = (model.LastSourceMode == SourceMode.Voltage) ? userPreferences.PreferredVoltageDigits
                    : userPreferences.PreferredCurrentDigits;

                SourceAmplitude = FormatValue(value.Value, digits, units);
                RaisePropertyChanged("SourceAmplitude");
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "KI2400 monitor pane error updating source amplitude data channel");
            }
        }

        private void MeasurementDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
                return;

            try
            {
                var value = model.MeasurementDataChannel.Value as double?;
                if (value.HasValue == false)
                    return;

                string units = (model.LastMeasureFunction == MeasureFunction.Voltage) ? "V" : "A";
                int digits = (model.LastMeasureFunction == MeasureFunction.Voltage) ? userPreferences.PreferredVoltageDigits
                    : userPreferences.PreferredCurrentDigits;

                // The measurement goes to the pane template's value rather than to a property of
                // this view model, so no change notification is raised here.
                MonitorPaneTemplate.Value = FormatValue(value.Value, digits, units);
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "KI2400 monitor pane error updating measurement data channel");
            }
        }

        private void MeasurementRangeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
                return;

            try
            {
                var value = model.MeasurementRangeDataChannel.Value as double?;
                if (value.HasValue == false)
                    return;

                // Measurement range units follow the last measure function, whereas source range
                // units follow the source mode.
                string units = (model.LastMeasureFunction == MeasureFunction.Voltage) ? "V" : "A";
                int digits = (model.LastMeasureFunction == MeasureFunction.Voltage) ? userPreferences.PreferredVoltageDigits
                    : userPreferences.PreferredCurrentDigits;

                MeasurementRange = FormatValue(value.Value, digits, units);
                RaisePropertyChanged("MeasurementRange");
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "KI2400 monitor pane error updating measurement range data channel");
            }
        }

        private void SourceRangeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
                return;

            try
            {
                var value = model.SourceRangeDataChannel.Value as double?;
                if (value.HasValue == false)
                    return;

                string units = (model.LastSourceMode == SourceMode.Voltage) ? "V" : "A";
                int digits = (model.LastSourceMode == SourceMode.Voltage) ? userPreferences.PreferredVoltageDigits
                    : userPreferences.PreferredCurrentDigits;

                SourceRange = FormatValue(value.Value, digits, units);
                RaisePropertyChanged("SourceRange");
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "KI2400 monitor pane error updating source range data channel");
            }
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                // Driver changes are ignored while disconnected, so the display keeps the values
                // set by SetNotConnectedValues.
                if (model.Connected == false)
                    return;

                switch (e.PropertyName)
                {
                    case "OutputEnabled":
                        // Writing the backing field mirrors the driver's value without sending it
                        // back to the driver through the setter.
                        outputEnabled = model.OutputEnabled;
                        RaisePropertyChanged("OutputEnabled");
                        if (OutputEnabled)
                        {
                            MonitorPaneTemplate.Status = $"{model.LastMeasureFunction} amplitude";
                            // The compliance flag is tested with a bitwise AND on the driver's
                            // measurement status; a nonzero result sets a fault on the pane and
                            // marks the view model as in compliance.
                            if ((model.MeasurementStatus & Ke2400Driver.MeasurementStatusRegisterFlags.Compliance) != 0)
                            {
                                MonitorPaneTemplate.SetFault($"{model.LastMeasureFunction} compliance limit");
                                InCompliance = true;
                            }
                        }
                        else
                        {
                            // Turning output off clears any fault and compliance state and shows
                            // the pane as off with a placeholder value.
                            MonitorPaneTemplate.ClearFault();
                            InCompliance = false;
                            MonitorPaneTemplate.Status = "Off";
                            MonitorPaneTemplate.Value = "--";
                        }
                        // Raised after both branches, since either branch may change InCompliance.
                        RaisePropertyChanged("InCompliance");
                        break;

                    case "MeasureAutoRangeEnabled":
                        MeasurementAutoRangeEnabled = model.MeasureAutoRangeEnabled;
                        RaisePropertyChanged("MeasurementAutoRangeEnabled");
                        break;

                    case "SourceAutoRangeEnabled":
                        SourceAutoRangeEnabled = model.SourceAutoRangeEnabled;
                        RaisePropertyChanged("SourceAutoRangeEnabled");
                        break;

                    case "Terminals":
                        // Terminals shows the enum value's description text rather than its name.
                        Terminals = model.Terminals.GetDescription();
                        RaisePropertyChanged("Terminals");
                        break;
                }
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex,
                    "KI2400 monitor pane error processing model property changed");
            }
        }

        private void Model_ConnectionComplete(object sender, EventArgs e)
        {
            // Only Connected is refreshed on connection; the other fields update as the driver's
            // property and data channel changes arrive.
            RaisePropertyChanged("Connected");
        }

        private void Model_DisconnectionComplete(object sender, EventArgs e)
        {
            // Placeholders are restored before the null notification, so bound views read the
            // reset values.
            SetNotConnectedValues();
            RaisePropertyChanged(null); // specifying null means all properties have changed.
            MonitorPaneTemplate.ClearFault();
        }

    }
}
