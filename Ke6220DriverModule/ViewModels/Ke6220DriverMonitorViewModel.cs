/*
 * Turns a current-source driver's state into display text for a monitor pane. The constructor
 * hooks the driver's connection and disconnection events through WeakEventManager, plus its
 * property changes and its amplitude and range data channels; each handler re-reads the driver and
 * then either writes the pane's Value, Status and fault or raises notification for the properties
 * bound here. While disconnected, the values show "--" and the status reads "Not connected".
 * Errors in the data-channel and property handlers go to the pane for reporting instead of
 * propagating, and the pane's closing event removes the connection handlers.
 */
using PrisaDex.Models;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Mvvm;
using PrisaDex.MLInfrastructure;
using System;
using System.ComponentModel;
using System.Windows;

namespace PrisaDex.ViewModels
{
    public class Ke6220DriverMonitorViewModel : BindableBase
    {
        private const string CurrentUnits = "A";
        private readonly IUserPreferences userPreferences;
        private readonly Ke6220Driver model;
        private bool outputEnabled;
        /// <summary>
        /// MonitorPaneTemplate is assigned before SetNotConnectedValues because that method writes
        /// the pane's Value and Status; the placeholders are in place before the data-channel
        /// handlers can deliver values.
        /// </summary>
        public Ke6220DriverMonitorViewModel(Ke6220Driver driver, IMonitorPaneTemplate monitorPaneTemplate, IUserPreferences userPreferences)
        {
            model = driver;
            MonitorPaneTemplate = monitorPaneTemplate;
            MonitorPaneTemplate.TemplateClosing += MonitorPaneTemplate_OnTemplateClosing;
            this.userPreferences = userPreferences;
            WeakEventManager<Ke6220Driver, EventArgs>.AddHandler(model, nameof(model.ConnectionComplete), Model_ConnectionComplete);
            WeakEventManager<Ke6220Driver, EventArgs>.AddHandler(model, nameof(model.DisconnectionComplete), Model_DisconnectionComplete);
            SetNotConnectedValues();
            Utilities.AddWeakPropertyChangedHandler(model, Model_PropertyChanged);
            AddDataChannelEventHandlers();
        }
        public bool AutoRange { get; private set; }
        public bool Connected => model.Connected;
        public string LowToEarthGround
        {
            get
            {
                // Gives one of three texts: "--" while disconnected, otherwise "Float" or
                // "Connected" from the driver's LowToEarthGround flag.
                if (!model.Connected)
                    return "--";
                if (!model.LowToEarthGround)
                {
                    return "Float";
                }
                return "Connected";
            }
        }
        public bool OutputEnabled
        {
            get => outputEnabled;
            set
            {
                try
                {
                    // The driver is written first, so the field takes the value only if that write
                    // did not throw; on failure the exception goes to the pane's
                    // report-and-disconnect call. No notification is raised here;
                    // Model_PropertyChanged refreshes the field and the binding when the driver
                    // reports the change.
                    outputEnabled = model.OutputEnabled = value;
                }
                catch (Exception e)
                {
                    MonitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(e, "KI6220 monitor pane error updating output enabled");
                }
            }
        }
        public string Range { get; private set; }
        public string Shape
        {
            get
            {
                if (!Connected)
                    return "--";
                return model.Shape.GetDescription();
            }
        }
        public string TriaxInnerShield
        {
            get
            {
                if (!model.Connected)
                    return "--";
                return model.TriaxInnerShield.GetDescription();
            }
        }
        protected IMonitorPaneTemplate MonitorPaneTemplate { get; }
        private void AddDataChannelEventHandlers()
        {
            if (model == null)
                return;
            Utilities.AddWeakPropertyChangedHandler(model.CurrentAmplitudeDataChannel, CurrentAmplitudeDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.CurrentRangeDataChannel, CurrentRangeDataChannel_PropertyChanged);
        }
        private void CurrentAmplitudeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(model.CurrentAmplitudeDataChannel.Value))
                return;
            try
            {
                // Only the Value property is handled, and only a double value is shown; anything
                // else, null included, leaves the pane's previous text in place.
                if (model.CurrentAmplitudeDataChannel.Value is double currentAmplitude)
                    MonitorPaneTemplate.Value = FormatValue(currentAmplitude, userPreferences.PreferredCurrentDigits, CurrentUnits);
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "KI6220 monitor pane error updating current amplitude data channel");
            }
        }
        private void CurrentRangeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(model.CurrentRangeDataChannel.Value))
                return;
            try
            {
                if (!(model.CurrentRangeDataChannel.Value is double currentRange))
                    return;
                // The amplitude goes straight to the pane, but the range is kept in this object,
                // so it has to be announced explicitly.
                Range = FormatValue(currentRange, userPreferences.PreferredCurrentDigits, CurrentUnits);
                RaisePropertyChanged(nameof(Range));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "KI6220 monitor pane error updating current range data channel");
            }
        }
        private string FormatValue(double value, int significantDigits, string units)
        {
            // If the formatter returns null, the ?. makes the concatenation yield just the units,
            // "A".
            return value.ToEngineeringNotationWithUnitPrefix(significantDigits,
                EngineeringNotationWithUnitPrefix.OptionFlags.UseSiPrefixes)?.ToString() + units;
        }
        private void Model_ConnectionComplete(object sender, EventArgs e)
        {
            MonitorPaneTemplate.RefreshTimer.Start();
            // A null property name asks bindings to re-read every property, all of which depend on
            // Connected.
            RaisePropertyChanged(null);
        }
        private void Model_DisconnectionComplete(object sender, EventArgs e)
        {
            SetNotConnectedValues();
            RaisePropertyChanged(null);
            // Clears any fault left behind, such as the compliance warning raised while output was
            // on.
            MonitorPaneTemplate.ClearFault();
        }
        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                // Changes that arrive while disconnected are dropped so the placeholders stay; the
                // later checks are independent ifs, one per driver property.
                if (!model.Connected)
                    return;
                if (e.PropertyName.Equals(nameof(model.OutputEnabled)))
                {
                    outputEnabled = model.OutputEnabled;
                    RaisePropertyChanged(nameof(OutputEnabled));
                    if (OutputEnabled)
                    {
                        MonitorPaneTemplate.Status = "DC amplitude";
                        // A set Compliance bit in the measurement status register raises the fault
                        // only while output is on; switching output off clears it.
                        if ((model.MeasurementStatus & Ke622XDriverBase.MeasurementStatusRegisterFlags.Compliance) != 0)
                            MonitorPaneTemplate.SetFault("Current compliance limit");
                    }
                    else
                    {
                        MonitorPaneTemplate.ClearFault();
                        MonitorPaneTemplate.Status = "Off";
                    }
                }
                if (e.PropertyName.Equals(nameof(model.AutoRangeEnabled)))
                {
                    AutoRange = model.AutoRangeEnabled;
                    RaisePropertyChanged(nameof(AutoRange));
                }
                if (e.PropertyName.Equals(nameof(model.TriaxInnerShield)))
                {
                    RaisePropertyChanged(nameof(TriaxInnerShield));
                }
                if (e.PropertyName.Equals(nameof(model.LowToEarthGround)))
                {
                    RaisePropertyChanged(nameof(LowToEarthGround));
                }
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "KI6220 monitor pane error processing model property changed");
            }
        }
        private void MonitorPaneTemplate_OnTemplateClosing(object sender, EventArgs e)
        {
            // Detaches itself first, then the connection handlers, so a closed pane no longer
            // starts its timer when a connection completes.
            MonitorPaneTemplate.TemplateClosing -= MonitorPaneTemplate_OnTemplateClosing;
            WeakEventManager<Ke6220Driver, EventArgs>.RemoveHandler(model, nameof(model.ConnectionComplete), Model_ConnectionComplete);
            WeakEventManager<Ke6220Driver, EventArgs>.RemoveHandler(model, nameof(model.DisconnectionComplete), Model_DisconnectionComplete);
        }
        private void SetNotConnectedValues()
        {
            // Raises no notifications itself; the disconnection handler follows it with a full
            // refresh.
            AutoRange = false;
            Range = "--";
            MonitorPaneTemplate.Value = "--";
            MonitorPaneTemplate.Status = "Not connected";
        }
    }
}
