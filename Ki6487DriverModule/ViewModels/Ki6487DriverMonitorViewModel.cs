/*
 * Presents a Ki6487Driver's live readings in a monitor pane and lets the user switch the source
 * output. The driver's connection events, its property changes and its four data channels each
 * feed a handler. Each data channel handler formats a double value with the user's preferred digit
 * count and raises PropertyChanged, or writes the result straight to the pane template. A change
 * to the driver's output state recomputes the pane status and fault through a fixed priority of
 * checks. Exceptions in handlers are reported to the pane template, and only the OutputEnabled
 * setter also disconnects. When the pane closes, the closing subscription and the two connection
 * event subscriptions are removed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using PrisaDex.Models;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Mvvm;
using SciChart.Data.Model;

namespace PrisaDex.ViewModels
{
    public class Ki6487DriverMonitorViewModel : BindableBase
    {
        private readonly IUserPreferences userPreferences;
        private readonly Ki6487Driver model;
        /// <summary>
        /// Caches the last known output state so the getter does not query the driver. It is
        /// written by the setter and by UpdateSourceOutputStatus.
        /// </summary>
        private bool outputEnabled;

        /// <summary>
        /// MonitorPaneTemplate must be assigned before SetNotConnectedValues, because that method
        /// writes to the template.
        /// </summary>
        public Ki6487DriverMonitorViewModel(Ki6487Driver driver, IMonitorPaneTemplate monitorPaneTemplate, IUserPreferences userPreferences)
        {
            model = driver;
            MonitorPaneTemplate = monitorPaneTemplate;
            MonitorPaneTemplate.TemplateClosing += MonitorPaneTemplate_OnTemplateClosing;
            this.userPreferences = userPreferences;
            // WeakEventManager holds the view model weakly, so the driver's events do not keep the
            // view model alive.
            WeakEventManager<Ki6487Driver, EventArgs>.AddHandler(model, nameof(Ki6487Driver.ConnectionComplete), Model_ConnectionComplete);
            WeakEventManager<Ki6487Driver, EventArgs>.AddHandler(model, nameof(Ki6487Driver.DisconnectionComplete), Model_DisconnectionComplete);
            
            SetNotConnectedValues();
            Utilities.AddWeakPropertyChangedHandler(model, Model_PropertyChanged);
            AddDataChannelEventHandlers();
        }

        public bool Connected
        {
            // Reads the driver on each get. Bindings only see a new value when a connection
            // handler raises PropertyChanged(null).
            get { return model.Connected; }
        }

        public string Measurement { get; set; }

        public bool MeasurementAutoRangeEnabled { get; private set; }

        public string MeasurementRange { get; private set; }

        public bool OutputEnabled
        {
            get { return outputEnabled; }

            set
            {
                try
                {
                    // The driver setter runs first. If it throws, the cached field keeps its old
                    // value because the outer assignment never happens.
                    outputEnabled = model.OutputEnabled = value;
                }
                catch (Exception e)
                {
                    // A failed output change disconnects, while the data channel handlers only
                    // report.
                    MonitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(e, "KI6487 monitor pane error updating output enabled");
                }
            }
        }

        public string SourceAmplitude { get; private set; }

        public string SourceRange { get; private set; }

        protected IMonitorPaneTemplate MonitorPaneTemplate { get; }

        private void AddDataChannelEventHandlers()
        {
            if (model == null)
            {
                return;
            }

            Utilities.AddWeakPropertyChangedHandler(model.SourceAmplitudeDataChannel, SourceAmplitudeDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.MeasurementDataChannel, MeasurementDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.MeasurementRangeDataChannel, MeasurementRangeDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.SourceRangeDataChannel, SourceRangeDataChannel_PropertyChanged);
        }

        /// <summary>
        /// The null-conditional means a null formatter result yields only the units string, because
        /// null concatenated with a string is that string.
        /// </summary>
        private string FormatValue(double value, int significantDigits, string units)
        {
            return EngineeringNotationWithUnitPrefix.ToEngineeringNotationWithUnitPrefix(value,
                significantDigits, EngineeringNotationWithUnitPrefix.OptionFlags.AddSpaceBeforeUnit)?.ToString() + units;
        }

        private void MeasurementDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // nameof yields just "Value", so this matches the Value change of any channel
            // regardless of its generic arguments.
            if (e.PropertyName != nameof(LambdaDataChannel<int, double>.Value))
            {
                return;
            }

            try
            {
                string units;

                // A value that is not a double, such as null, falls to the default case and leaves
                // the shown text unchanged.
                switch (model.MeasurementDataChannel.Value)
                {
                    case double amplitude:
                        units = model.MeasureFunction == MeasureFunction.Resistance ? "Ω" : "A";
                        // The measure function picks both the unit and the digit preference, so
                        // resistance uses resistance digits with Ω and anything else uses current
                        // digits with A. The result goes to the template's Value, so no property
                        // change is raised here.
                        MonitorPaneTemplate.Value = FormatValue(amplitude, model.MeasureFunction == MeasureFunction.Resistance ? 
                                userPreferences.PreferredResistanceDigits : userPreferences.PreferredCurrentDigits, units);
                        break;

                    default:
                        return;
                }
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "KI6487 monitor pane error updating measurement data channel");
            }
        }

        private void MeasurementRangeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(LambdaDataChannel<int, double>.Value))
            {
                return;
            }

            try
            {
                string units;

                // Uses the same unit and digit choice as the measurement, but stores the text in
                // MeasurementRange and notifies bindings of it.
                switch (model.MeasurementRangeDataChannel.Value)
                {
                    case double range:
                        units = model.MeasureFunction == MeasureFunction.Resistance ? "Ω" : "A";
                        MeasurementRange = FormatValue(range, model.MeasureFunction == MeasureFunction.Resistance ? 
                            userPreferences.PreferredResistanceDigits : userPreferences.PreferredCurrentDigits, units);
                        RaisePropertyChanged(nameof(MeasurementRange));
                        break;

                    default:
                        return;
                }
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "KI6487 monitor pane error updating measurement range data channel");
            }
        }

        private void Model_ConnectionComplete(object sender, EventArgs e)
        {
            // A null property name tells WPF bindings that every property changed, which refreshes
            // Connected along with the rest.
            MonitorPaneTemplate.RefreshTimer.Start();
            RaisePropertyChanged(null);
        }

        private void Model_DisconnectionComplete(object sender, EventArgs e)
        {
            // Placeholders are set before the all-properties notification so that bindings read
            // "--" values.
            SetNotConnectedValues();
            RaisePropertyChanged(null);
            MonitorPaneTemplate.ClearFault();
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                // Changes are ignored while disconnected, so the placeholders from
                // SetNotConnectedValues are not overwritten.
                if (!model.Connected)
                {
                    return;
                }

                switch (e.PropertyName)
                {
                    case nameof(model.OutputEnabled):
                        UpdateSourceOutputStatus();
                        break;

                    case nameof(model.CurrentMeasurementAutoRangeEnabled):
                        MeasurementAutoRangeEnabled = model.CurrentMeasurementAutoRangeEnabled;
                        RaisePropertyChanged(nameof(MeasurementAutoRangeEnabled));
                        break;
                }
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "KI6487 monitor pane error processing model property changed");
            }

            // Syncs the cached output state. When the output is off, the status becomes Off and
            // any fault is cleared. Otherwise the function name is shown as the status, but only
            // when no fault check claimed the status first.
            void UpdateSourceOutputStatus()
            {
                outputEnabled = model.OutputEnabled;
                RaisePropertyChanged(nameof(OutputEnabled));

                // Reads the property, which returns the field that was just updated.
                if (!OutputEnabled)
                {
                    MonitorPaneTemplate.ClearFault();
                    MonitorPaneTemplate.Status = "Off";

                    return;
                }

                if (!CheckForFaults())
                {
                    MonitorPaneTemplate.Status = model.MeasureFunction == MeasureFunction.Current ? "Current" : "Resistance";
                }
            }

            // Checks run in priority order: interlock, then compliance limit shutdown, then the
            // measurement status flags in their listed order. The first match sets the status text
            // and stops the checks. Example: if both the Compliance and BufferFull bits are set,
            // the status reads "Compliance". Any match sets a fault with a null argument, and no
            // match clears the fault.
            bool CheckForFaults()
            {
                var faulted = CheckInterlock();
                if (!faulted)
                {
                    faulted = CheckComplianceLimitShutdown();
                }

                if (!faulted)
                {
                    var status = model.MeasurementStatus;

                    bool CheckMeasurementStatus()
                    {
                        // Each flag is tested by masking the status value and checking for a
                        // nonzero result.
                        if ((status & Ki6487Driver.MeasurementStatusRegisterFlags.Compliance) > 0)
                        {
                            MonitorPaneTemplate.Status = "Compliance";
                            return true;
                        }

                        if ((status & Ki6487Driver.MeasurementStatusRegisterFlags.OverVoltageProtection) > 0)
                        {
                            MonitorPaneTemplate.Status = "Input Overvoltage";
                            return true;
                        }

                        if ((status & Ki6487Driver.MeasurementStatusRegisterFlags.BufferFull) > 0)
                        {
                            MonitorPaneTemplate.Status = "Buffer full";
                            return true;
                        }

                        if ((status & Ki6487Driver.MeasurementStatusRegisterFlags.LowLimit1Fail) > 0)
                        {
                            MonitorPaneTemplate.Status = "Low Limit 1";
                            return true;
                        }

                        if ((status & Ki6487Driver.MeasurementStatusRegisterFlags.HighLimit1Fail) > 0)
                        {
                            MonitorPaneTemplate.Status = "High Limit 1";
                            return true;
                        }

                        if ((status & Ki6487Driver.MeasurementStatusRegisterFlags.LowLimit2Fail) > 0)
                        {
                            MonitorPaneTemplate.Status = "Low Limit 2";
                            return true;
                        }

                        if ((status & Ki6487Driver.MeasurementStatusRegisterFlags.HighLimit2Fail) > 0)
                        {
                            MonitorPaneTemplate.Status = "High Limit 2";
                            return true;
                        }

                        return false;
                    }

                    faulted = CheckMeasurementStatus();
                }

                if (faulted)
                {
                    MonitorPaneTemplate.SetFault(null);
                }
                else
                {
                    MonitorPaneTemplate.ClearFault();
                }

                return faulted;
            }

            bool CheckInterlock()
            {
                // An interlock that is not open lets the remaining checks run.
                if (!model.InterlockOpen)
                {
                    return false;
                }

                MonitorPaneTemplate.Status = "Interlock";

                return true;
            }

            bool CheckComplianceLimitShutdown()
            {
                if (!model.DisabledDueToComplianceLimit)
                {
                    return false;
                }

                MonitorPaneTemplate.Status = "Compliance limit";
                // Only this check sets a tooltip. The other checks leave the existing tooltip
                // unchanged.
                MonitorPaneTemplate.StatusTooltip = "Voltage source turned off because the measured current exceeded the compliance limit.";
                
                return true;
            }
        }

        private void MonitorPaneTemplate_OnTemplateClosing(object sender, EventArgs e)
        {
            // Removes only this closing subscription and the two WeakEventManager connection
            // handlers.
            MonitorPaneTemplate.TemplateClosing -= MonitorPaneTemplate_OnTemplateClosing;
            WeakEventManager<Ki6487Driver, EventArgs>.RemoveHandler(model, nameof(Ki6487Driver.ConnectionComplete), Model_ConnectionComplete);
            WeakEventManager<Ki6487Driver, EventArgs>.RemoveHandler(model, nameof(Ki6487Driver.DisconnectionComplete), Model_DisconnectionComplete);
        }

        /// <summary>
        /// Raises no property change itself. The disconnect handler raises one afterwards; at
        /// construction no binding has read the values yet.
        /// </summary>
        private void SetNotConnectedValues()
        {
            MeasurementAutoRangeEnabled = false;
            MeasurementRange = "--";
            SourceRange = "--";
            SourceAmplitude = "--";
            MonitorPaneTemplate.Value = "--";
            MonitorPaneTemplate.Status = "Not connected";
        }

        private void SourceAmplitudeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Filters on the Value change the same way as the other channel handlers.
            if (e.PropertyName != nameof(LambdaDataChannel<int, double>.Value))
            {
                return;
            }

            try
            {
                string units;

                switch (model.SourceAmplitudeDataChannel.Value)
                {
                    // Source values are always volts and use the voltage digit preference,
                    // whatever the measure function.
                    case double amplitude:
                        units = "V";
                        SourceAmplitude = FormatValue(amplitude, userPreferences.PreferredVoltageDigits, units);
                        RaisePropertyChanged(nameof(SourceAmplitude));
                        break;

                    default:
                        return;
                }
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "KI6487 monitor pane error updating source amplitude data channel");
            }
        }

        private void SourceRangeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(LambdaDataChannel<int, double>.Value))
            {
                return;
            }

            try
            {
                string units;

                // Mirrors the source amplitude handler but updates SourceRange.
                switch (model.SourceRangeDataChannel.Value)
                {
                    case double range:
                        units = "V";
                        SourceRange = FormatValue(range, userPreferences.PreferredVoltageDigits, units);
                        RaisePropertyChanged(nameof(SourceRange));
                        break;

                    default:
                        return;
                }
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "KI6487 monitor pane error updating source range data channel");
            }
        }
    }
}
