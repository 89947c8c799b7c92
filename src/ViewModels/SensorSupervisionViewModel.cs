/*
 * Drives the BRSC tab: measurements, limit calculation and selective Shadow writes, each wrapped
 * in a loading window. It reads the "brsc_mode", "brsc_calibration_type" and "bridge_resistance"
 * data fields from the shared product view model. It subscribes to changes in those fields on
 * first activation and unsubscribes on close, re-raising its visibility and Can* properties in
 * between. Connection changes arrive through the event aggregator and refresh CanMeasure and
 * CanWriteShadow on the UI thread.
 */
using RICBox.Core.Events;
using RICBox.Core.ViewModels;
using ElmerexNET.Core.Events;
using ElmerexNET.UI.WPF.Common;
using Stylet;
using System.Threading.Tasks;
using RICBox.UI.WPF.Core;
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Windows;
using Python.Runtime;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    public class SensorSupervisionViewModel : Screen, IHandleEvent<ConnectionChanged>
    {
        #region Private Members
        private readonly IEventAgg _eventAggregator;

        internal IWindowManager _windowManager;
        #endregion

        public SensorSupervisionViewModel(IEventAgg eventAggregator, IRaa2s425xViewModel raa2s425x, IWindowManager windowManager)
        {
            DisplayName = "BRSC";
            _eventAggregator = eventAggregator;
            Raa2s425xViewModel = raa2s425x;
            _windowManager = windowManager;
        }

        /// <summary>
        /// The parameter names the measurement point and is inserted into the names passed to
        /// StartMeasBrsc; for example, "t1" gives "brsc_with_gain_t1". With calibration type "2",
        /// point t1 takes a single with-gain measurement that fills the temperature value. Other
        /// points first run an init measurement with PGA gain 2.95 that fills the temperature, then
        /// a with-gain measurement. For any other type, both steps run without a temperature
        /// recipient.
        /// </summary>
        public async Task Measure(object parameter)
        {
            try
            {
                // Dispose runs when the block exits, even when an exception is thrown.
                using (new LoadingViewModel("BRSC measurement started...", _windowManager))
                {
                    // The field map is indexed directly, so a missing key throws
                    // KeyNotFoundException, which the PythonException catch does not handle.
                    if (Raa2s425xViewModel.DataFieldMap["brsc_calibration_type"].ValueAsType?.ToString() == "2")
                    {
                        var temperatureValueName = $"brsc_temperature_{parameter}";
                        if ($"{parameter}" == "t1")
                        {
                            await Raa2s425xViewModel.Raa2s425xProduct.StartMeasBrsc($"brsc_with_gain_{parameter}", temperatureRecipientName: temperatureValueName);
                        }
                        else
                        {
                            await Raa2s425xViewModel.Raa2s425xProduct.StartMeasBrsc($"brsc_init_{parameter}", pgaGain: "2.95", temperatureRecipientName: temperatureValueName);
                            await Raa2s425xViewModel.Raa2s425xProduct.StartMeasBrsc($"brsc_with_gain_{parameter}");
                        }
                    }
                    else
                    {
                        await Raa2s425xViewModel.Raa2s425xProduct.StartMeasBrsc($"brsc_init_{parameter}", pgaGain: "2.95");
                        await Raa2s425xViewModel.Raa2s425xProduct.StartMeasBrsc($"brsc_with_gain_{parameter}");
                    }
                }
            }
            catch (PythonException ex)
            {
                Raa2s425xViewModel.HandleLostCommunication(ex);
            }
        }

        public async Task Calculate()
        {
            // Any exception from calibration, not only PythonException, is shown as an alert and
            // not rethrown, so failures here do not go through HandleLostCommunication.
            try
            {
                using (new LoadingViewModel("Calculating limits...", _windowManager))
                {
                    await Raa2s425xViewModel.Raa2s425xProduct.Calibrate("Brsc");
                }
                Raa2s425xViewModel.SendStatusBarMessage("Limits calculated");//statusbar
            }
            catch
            {
                Raa2s425xViewModel.MessageBox.ShowAlert("Limits calculation failed", "Bridge-Sensor Supervision");
            }
        }

        /// <summary>
        /// Writes only selected Shadow ranges, with one InternalWriteShadow call each. For modes
        /// "0", "1" and "2", it writes offsets 0x3, 0xB and 0x2C, one unit each. In mode "2" with
        /// type "1" or "2", it also writes 0x8 (one unit), 0x1C (two units, so 0x1C and 0x1D) and
        /// 0x33 (one unit). Any other mode writes nothing and asks nothing.
        /// </summary>
        public async Task WriteShadow()
        {
            var mode = Raa2s425xViewModel.DataFieldMap["brsc_mode"].ValueAsType?.ToString();
            var type = Raa2s425xViewModel.DataFieldMap["brsc_calibration_type"].ValueAsType?.ToString();

            if (mode == "0" || mode == "1" || mode == "2")
            {
                try
                {
                    if (Raa2s425xViewModel.ShowQuestion("Do you want to overwrite device Shadow memory content?", "Shadow memory write"))
                    {
                        using (new LoadingViewModel("Writing Shadow...", _windowManager))
                        {
                            await Raa2s425xViewModel.InternalWriteShadow(0x3,1);
                            await Raa2s425xViewModel.InternalWriteShadow(0xB,1);
                            await Raa2s425xViewModel.InternalWriteShadow(0x2c,1);
                            if (mode == "2")
                            {
                                if (type == "1" || type == "2")
                                {
                                    await Raa2s425xViewModel.InternalWriteShadow(0x8, 1);
                                    await Raa2s425xViewModel.InternalWriteShadow(0x1C, 2);
                                    await Raa2s425xViewModel.InternalWriteShadow(0x33, 1);
                                }
                            }
                        }
                    }
                }
                catch (PythonException ex)
                {
                    Raa2s425xViewModel.HandleLostCommunication(ex);
                }
            }
        }

        public void Handle(ConnectionChanged e)
        {
            // The notifications are marshalled to the UI thread, and the method waits until they
            // have run.
            Execute.OnUIThreadSync(() =>
            {
                NotifyOfPropertyChange(() => CanMeasure);
                NotifyOfPropertyChange(() => CanWriteShadow);
            });
        }

        protected override void OnInitialActivate()
        {
            base.OnInitialActivate();
            // Handlers are attached here, not in the constructor, so they exist only between first
            // activation and close. A missing key throws here.
            Raa2s425xViewModel.DataFieldMap["brsc_mode"].PropertyChanged += ModeAndType_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["brsc_calibration_type"].PropertyChanged += ModeAndType_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["bridge_resistance"].PropertyChanged += BridgeResistance_PropertyChanged;
            _eventAggregator.Subscribe(this);
        }

        protected override void OnClose()
        {
            // A missing key stops removal at that field, so handlers for later fields stay
            // attached. The exception is swallowed so that unsubscribing and base.OnClose still
            // run.
            try
            {
                Raa2s425xViewModel.DataFieldMap["brsc_mode"].PropertyChanged -= ModeAndType_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["brsc_calibration_type"].PropertyChanged -= ModeAndType_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["bridge_resistance"].PropertyChanged -= BridgeResistance_PropertyChanged;
            }
            catch (KeyNotFoundException) { }
            
            // After this, the aggregator no longer calls Handle for this instance.
            _eventAggregator.Unsubscribe(this);
            base.OnClose();
        }

        private void ModeAndType_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Any property change on mode or type re-raises all six mode and type visibility
            // properties.
            NotifyOfPropertyChange(() => NoneModeVisible);
            NotifyOfPropertyChange(() => ComparatorModeVisible);
            NotifyOfPropertyChange(() => FullCoverageModeVisible);
            NotifyOfPropertyChange(() => SinglePointTypeVisible);
            NotifyOfPropertyChange(() => WithTemperatureTypeVisible);
            NotifyOfPropertyChange(() => SinglePointTypeOrWithTemperatureTypeVisible);

        }
        private void BridgeResistance_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(() => CanMeasure);
        }

        #region Properties
        public static string DisplayToolTip => "Bridge-Sensor Short and Connection Check";
        /// <summary>
        /// Mode and type are compared as strings taken from ValueAsType, so a null value matches
        /// none of them and makes each of these properties false.
        /// </summary>
        public bool NoneModeVisible => Raa2s425xViewModel.DataFieldMap["brsc_mode"].ValueAsType?.ToString() == "0";
        public bool ComparatorModeVisible => Raa2s425xViewModel.DataFieldMap["brsc_mode"].ValueAsType?.ToString() == "1";
        public bool FullCoverageModeVisible => Raa2s425xViewModel.DataFieldMap["brsc_mode"].ValueAsType?.ToString() == "2";
        public bool SinglePointTypeVisible =>
            Raa2s425xViewModel.DataFieldMap["brsc_mode"].ValueAsType?.ToString() == "2" 
            && Raa2s425xViewModel.DataFieldMap["brsc_calibration_type"].ValueAsType?.ToString() == "1";
        public bool WithTemperatureTypeVisible =>
            Raa2s425xViewModel.DataFieldMap["brsc_mode"].ValueAsType?.ToString() == "2"
            && Raa2s425xViewModel.DataFieldMap["brsc_calibration_type"].ValueAsType?.ToString() == "2";
        public bool SinglePointTypeOrWithTemperatureTypeVisible =>
            Raa2s425xViewModel.DataFieldMap["brsc_mode"].ValueAsType?.ToString() == "2" 
            && (Raa2s425xViewModel.DataFieldMap["brsc_calibration_type"].ValueAsType?.ToString() == "1" || Raa2s425xViewModel.DataFieldMap["brsc_calibration_type"].ValueAsType?.ToString() == "2");

        public IRaa2s425xViewModel Raa2s425xViewModel { get; }
        /// <summary>
        /// Besides connection and command mode, measuring needs a non-null bridge resistance value.
        /// </summary>
        public bool CanMeasure => Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsInCommandMode && Raa2s425xViewModel.DataFieldMap["bridge_resistance"].ValueAsType != null;
        public bool CanWriteShadow => Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsInCommandMode;
        #endregion

    }
}
