/*
 * Presents a current source driver's live state in a monitor pane as display strings. The
 * constructor fills every display field with "--" and then weakly subscribes to the driver's
 * connection events, its own property changes and seven data channels. Each data channel handler
 * reacts only to a new Value, checks its type, formats it and raises the matching notification.
 * The amplitude goes to the shared pane template's Value instead of a property of this class.
 * Driver property changes set the pane's status text and compliance fault, but only while
 * connected, and closing the pane removes the template subscription and the connection event
 * handlers.
 */
using System;
using System.Windows;
using PrisaDex.Models;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Mvvm;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.ViewModels
{
    public class Ke6221DriverMonitorViewModel : BindableBase
    {
        /// <summary>
        /// Frequency text uses a fixed four significant digits, while current values use the user's
        /// preferred digit count.
        /// </summary>
        private const int FrequencySignificantDigits = 4;
        /// <summary>
        /// Appended directly after the engineering prefix, because FormatValue passes
        /// PrefixWithoutSpace.
        /// </summary>
        private const string CurrentUnits = "A";

        private readonly IUserPreferences userPreferences;
        private readonly Ke6221Driver model;

        /// <summary>
        /// Cached driver output state: the setter writes it only after the driver accepts the
        /// value, and Model_PropertyChanged refreshes it when the driver reports a change.
        /// </summary>
        private bool outputEnabled;

        public Ke6221DriverMonitorViewModel(
          Ke6221Driver driver,
          IMonitorPaneTemplate monitorPaneTemplate,
          IUserPreferences userPreferences)
        {
            this.model = driver;
            this.MonitorPaneTemplate = monitorPaneTemplate;
            // Closing the template is the signal to unsubscribe; see
            // MonitorPaneTemplate_OnTemplateClosing.
            this.MonitorPaneTemplate.TemplateClosing += this.MonitorPaneTemplate_OnTemplateClosing;

            this.userPreferences = userPreferences;

            // Weak subscriptions let the driver raise these events without its handler delegates
            // keeping this view model alive.
            WeakEventManager<Ke6221Driver, EventArgs>.AddHandler(this.model, "ConnectionComplete", this.Model_ConnectionComplete);
            WeakEventManager<Ke6221Driver, EventArgs>.AddHandler(this.model, "DisconnectionComplete", this.Model_DisconnectionComplete);

            // MonitorPaneTemplate must already be assigned here because this writes its Value and
            // Status; every display string starts as "--" and the status reads "Not connected"
            // until real values arrive.
            this.SetNotConnectedValues();

            this.model.AddWeakPropertyChangedHandler(this.Model_PropertyChanged);
            this.AddDataChannelEventHandlers();
        }

        /// <summary>
        /// Read from the driver on each access; bindings re-read it only on the null-name
        /// notifications raised on connection and disconnection.
        /// </summary>
        public bool Connected => this.model.Connected;

        public bool OutputEnabled
        {
            get => this.outputEnabled;
            set
            {
                try
                {
                    // The driver is assigned first, so if that throws the cached field keeps its
                    // previous value. No notification is raised here; Model_PropertyChanged raises
                    // it if the driver reports the change while connected.
                    this.outputEnabled = this.model.OutputEnabled = value;
                }
                catch (Exception ex)
                {
                    // Unlike the data channel handlers, a failure here also disconnects.
                    this.MonitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(
                        ex,
                        "KI6221 measure monitor pane error setting output enabled");
                }
            }
        }

        /// <summary>
        /// True for any shape other than Dc; together with IsSine it selects the status text shown
        /// while output is on.
        /// </summary>
        public bool AcShape { get; private set; }

        public string AcValueMode { get; private set; }

        public bool IsSine { get; private set; }

        public string Shape { get; private set; }

        public string Frequency { get; private set; }

        public string DcOffset { get; private set; }

        public string Range { get; private set; }

        public string Phase { get; private set; }

        public bool AutoRange { get; private set; }

        /// <summary>
        /// Set when output is enabled and the measurement status has the compliance bit, cleared
        /// when output is disabled.
        /// </summary>
        public bool InCompliance { get; private set; }

        protected IMonitorPaneTemplate MonitorPaneTemplate { get; }

        /// <summary>
        /// Each channel gets a weak handler, so the driver's channels do not keep this view model
        /// alive; nothing is attached when no driver was supplied.
        /// </summary>
        private void AddDataChannelEventHandlers()
        {
            if (this.model == null)
            {
                return;
            }

            this.model.ShapeDataChannel.AddWeakPropertyChangedHandler(this.ShapeDataChannel_PropertyChanged);
            this.model.PhaseDataChannel.AddWeakPropertyChangedHandler(this.PhaseDataChannel_PropertyChanged);
            this.model.FrequencyDataChannel.AddWeakPropertyChangedHandler(this.FrequencyDataChannel_PropertyChanged);
            this.model.CurrentAmplitudeDataChannel.AddWeakPropertyChangedHandler(this.CurrentAmplitudeDataChannel_PropertyChanged);
            this.model.CurrentDcOffsetDataChannel.AddWeakPropertyChangedHandler(this.CurrentDcOffsetDataChannel_PropertyChanged);
            this.model.CurrentRangeDataChannel.AddWeakPropertyChangedHandler(this.CurrentRangeDataChannel_PropertyChanged);
            this.model.AcValueModeDataChannel.AddWeakPropertyChangedHandler(this.AcValueModeDataChannel_PropertyChanged);
        }

        private void ShapeDataChannel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other property changes on the channel are ignored; only a new Value is shown.
            if (e.PropertyName != nameof(this.model.ShapeDataChannel.Value))
            {
                return;
            }

            try
            {
                // A null or non-SourceShape value leaves the previous text in place.
                if (!(this.model.ShapeDataChannel.Value is SourceShape shape))
                {
                    return;
                }

                // All three are set before any notification, so a binding reacting to one of them
                // already sees the others consistent.
                this.AcShape = shape != SourceShape.Dc;
                this.Shape = shape.GetDescription();
                this.IsSine = shape == SourceShape.Sine;
                this.RaisePropertyChanged(nameof(this.Shape));
                this.RaisePropertyChanged(nameof(this.AcShape));
                this.RaisePropertyChanged(nameof(this.IsSine));
            }
            catch (Exception ex)
            {
                this.MonitorPaneTemplate.ReportMonitorPaneOperationException(
                    ex,
                    "KI6221 monitor pane error updating shape data channel");
            }
        }

        private void AcValueModeDataChannel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.AcValueModeDataChannel.Value))
            {
                return;
            }

            try
            {
                // As with the shape, a null or other-typed value leaves the previous text
                // unchanged.
                if (!(this.model.AcValueModeDataChannel.Value is MCSPlatformCommon.Drivers.AcValueMode acValueMode))
                {
                    return;
                }

                this.AcValueMode = acValueMode.GetDescription();
                this.RaisePropertyChanged(nameof(this.AcValueMode));
            }
            catch (Exception ex)
            {
                this.MonitorPaneTemplate.ReportMonitorPaneOperationException(
                    ex,
                    "KI6221 monitor pane error updating AC value data channel");
            }
        }

        private void PhaseDataChannel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.PhaseDataChannel.Value))
            {
                return;
            }

            try
            {
                if (!(this.model.PhaseDataChannel.Value is double phase))
                {
                    return;
                }

                // Uses the default double-to-string conversion in the current culture, so 90.0
                // becomes "90°".
                this.Phase = phase + "°";
                this.RaisePropertyChanged(nameof(this.Phase));
            }
            catch (Exception ex)
            {
                this.MonitorPaneTemplate.ReportMonitorPaneOperationException(
                    ex,
                    "KI6221 monitor pane error updating phase data channel");
            }
        }

        private void FrequencyDataChannel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.FrequencyDataChannel.Value))
            {
                return;
            }

            try
            {
                if (!(this.model.FrequencyDataChannel.Value is double frequency))
                {
                    return;
                }

                // Four significant digits with the unit prefix attached and no space, then "Hz"
                // appended directly.
                this.Frequency = EngineeringNotationWithUnitPrefix
                    .ToEngineeringNotationWithUnitPrefix(
                      frequency,
                      FrequencySignificantDigits,
                      EngineeringNotationWithUnitPrefix.OptionFlags.PrefixWithoutSpace)
                  + "Hz";
                this.RaisePropertyChanged(nameof(this.Frequency));
            }
            catch (Exception ex)
            {
                this.MonitorPaneTemplate.ReportMonitorPaneOperationException(
                    ex,
                    "KI6221 monitor pane error updating frequency data channel");
            }
        }

        private void CurrentAmplitudeDataChannel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.CurrentAmplitudeDataChannel.Value))
            {
                return;
            }

            try
            {
                if (!(this.model.CurrentAmplitudeDataChannel.Value is double amplitude))
                {
                    return;
                }

                // The amplitude is the pane's main reading, so it is written to the template's
                // Value rather than to a property here, and this class raises no notification for
                // it.
                this.MonitorPaneTemplate.Value =
                    this.FormatValue(
                        amplitude,
                        this.userPreferences.PreferredCurrentDigits,
                        CurrentUnits);
            }
            catch (Exception ex)
            {
                this.MonitorPaneTemplate.ReportMonitorPaneOperationException(
                    ex,
                    "KI6221 monitor pane error updating current amplitude data channel");
            }
        }

        private void CurrentDcOffsetDataChannel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.CurrentDcOffsetDataChannel.Value))
            {
                return;
            }

            try
            {
                if (!(this.model.CurrentDcOffsetDataChannel.Value is double currentDcOffset))
                {
                    return;
                }

                // The preferred digit count is read on each update, so a changed preference
                // applies from the next value onward.
                this.DcOffset = this.FormatValue(
                    currentDcOffset,
                    this.userPreferences.PreferredCurrentDigits,
                    CurrentUnits);
                this.RaisePropertyChanged(nameof(this.DcOffset));
            }
            catch (Exception ex)
            {
                this.MonitorPaneTemplate.ReportMonitorPaneOperationException(
                    ex,
                    "KI6221 monitor pane error updating current DC offset data channel");
            }
        }

        private void CurrentRangeDataChannel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.CurrentRangeDataChannel.Value))
            {
                return;
            }

            try
            {
                if (!(this.model.CurrentRangeDataChannel.Value is double currentRange))
                {
                    return;
                }

                // Formatted the same way as the DC offset, with the user's preferred digits and
                // amps.
                this.Range = this.FormatValue(
                    currentRange,
                    this.userPreferences.PreferredCurrentDigits,
                    CurrentUnits);
                this.RaisePropertyChanged(nameof(this.Range));
            }
            catch (Exception ex)
            {
                this.MonitorPaneTemplate.ReportMonitorPaneOperationException(
                    ex,
                    "KI6221 monitor pane error updating current range data channel");
            }
        }

        /// <summary>
        /// Only assigns fields and pane template values and raises no notifications itself; the
        /// constructor relies on bindings reading these initial values, and
        /// Model_DisconnectionComplete raises a null-name notification after calling it.
        /// </summary>
        private void SetNotConnectedValues()
        {
            this.AutoRange = false;
            this.Range = "--";
            this.Shape = "--";
            this.Phase = "--";
            this.Frequency = "--";
            this.MonitorPaneTemplate.Value = "--";
            this.MonitorPaneTemplate.Status = "Not connected";
            this.DcOffset = "--";
            this.AcValueMode = "--";
        }

        private void Model_DisconnectionComplete(object sender, EventArgs e)
        {
            this.SetNotConnectedValues();
            // A null property name tells WPF bindings that every property changed, so all "--"
            // values and Connected are re-read at once.
            this.RaisePropertyChanged(null);
            // Any compliance fault left from the connected session is cleared along with the
            // values.
            this.MonitorPaneTemplate.ClearFault();
        }

        private void Model_ConnectionComplete(object sender, EventArgs e)
        {
            // Starts the template's periodic refresh once the driver is connected.
            this.MonitorPaneTemplate.RefreshTimer.Start();
            // Re-reads every binding, including Connected, now that the driver reports a
            // connection.
            this.RaisePropertyChanged(null);
        }

        private void Model_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                // Driver property changes are ignored while disconnected, so status and fault text
                // change only for a live connection.
                if (!this.model.Connected)
                {
                    return;
                }

                switch (e.PropertyName)
                {
                    case nameof(this.model.OutputEnabled):
                        this.outputEnabled = this.model.OutputEnabled;
                        this.RaisePropertyChanged(nameof(this.OutputEnabled));
                        if (this.OutputEnabled)
                        {
                            // A Dc shape gives "DC amplitude", an AC shape other than sine gives
                            // "AC Peak amplitude", and only a sine includes the AcValueMode text,
                            // for example "AC {mode} amplitude".
                            this.MonitorPaneTemplate.Status = !this.AcShape
                                  ? "DC amplitude"
                                  : this.IsSine
                                    ? $"AC {this.AcValueMode} amplitude"
                                    : "AC Peak amplitude";

                            // The status register is tested bitwise, so a set Compliance bit marks
                            // a fault whatever other bits are also set.
                            if ((this.model.MeasurementStatus & Ke622XDriverBase.MeasurementStatusRegisterFlags.Compliance) != 0)
                            {
                                this.MonitorPaneTemplate.SetFault("Current compliance limit");
                                this.InCompliance = true;
                            }
                        }
                        else
                        {
                            // Turning output off clears any compliance fault and shows "Off" as
                            // the status.
                            this.MonitorPaneTemplate.ClearFault();
                            this.InCompliance = false;
                            this.MonitorPaneTemplate.Status = "Off";
                        }

                        // Raised on both paths, since InCompliance has a private setter that
                        // raises nothing itself.
                        this.RaisePropertyChanged(nameof(this.InCompliance));

                        break;

                    case nameof(this.model.AutoRangeEnabled):
                        this.AutoRange = this.model.AutoRangeEnabled;
                        this.RaisePropertyChanged(nameof(this.AutoRange));
                        break;
                }
            }
            catch (Exception ex)
            {
                this.MonitorPaneTemplate.ReportMonitorPaneOperationException(
                    ex,
                    "KI6221 monitor pane error processing model property changed");
            }
        }

        private void MonitorPaneTemplate_OnTemplateClosing(object sender, EventArgs e)
        {
            // Removes the template subscription and both connection event handlers; the
            // property-changed handlers were attached weakly and are left in place.
            this.MonitorPaneTemplate.TemplateClosing -= this.MonitorPaneTemplate_OnTemplateClosing;
            WeakEventManager<Ke6221Driver, EventArgs>.RemoveHandler(this.model, "ConnectionComplete", this.Model_ConnectionComplete);
            WeakEventManager<Ke6221Driver, EventArgs>.RemoveHandler(this.model, "DisconnectionComplete", this.Model_DisconnectionComplete);
        }

        /// <summary>
        /// Shared formatter for current values: engineering notation with the prefix attached, then
        /// the unit string appended, for example "A".
        /// </summary>
        private string FormatValue(double value, int significantDigits, string units) =>
            EngineeringNotationWithUnitPrefix.ToEngineeringNotationWithUnitPrefix(
              value,
              significantDigits,
              EngineeringNotationWithUnitPrefix.OptionFlags.PrefixWithoutSpace) + units;
    }
}
