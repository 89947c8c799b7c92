/*
 * A calibration screen for a bridge sensor. It shows which calibration inputs are enabled, runs
 * measurement cycles and coefficient calculation on the device, and shows the resulting
 * shadow-memory weights and coefficients in decimal or hex. Every value is read from and written
 * to `Raa2s425xViewModel.DataFieldMap`, and nothing is cached locally except the enable matrix and
 * the hex flag. `OnInitialActivate` attaches one handler to each data field. Each handler only
 * re-raises a change notification for the matching computed property, so the view re-reads it.
 * `OnClose` detaches those handlers again. Connection events from the aggregator refresh the Can*
 * guards that gate the device actions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Python.Runtime;
using ElmerexNET.Core.Events;
using RICBox.Core.Events;
using Stylet;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    public class BridgeCalibrationViewModel : Screen,
        IHandleEvent<ConnectionChanged>
    {
        /// <summary>
        /// Prefix that marks a button key in the enable matrix; removing it gives the input key the
        /// button mirrors, e.g. "BtnP2T1" to "P2T1".
        /// </summary>
        internal const string BTN = "Btn";
        internal const string NONE = "None";
        internal const string LINEAR = "Linear";
        internal const string QUADRATIC = "Quadratic";
        internal const string CUBIC = "Cubic";
        /// <summary>
        /// Shared by every LoadingViewModel and dialog this screen opens.
        /// </summary>
        internal IWindowManager _windowManager;
        private readonly IEventAgg _eventAggregator;
        private bool _isHex;
        /// <summary>
        /// Enable state per calibration input and per button, rebuilt in place on every read of
        /// EnableKeysCalibrationMatrix, so the initial false values only matter before the first
        /// read. Every "Btn" key has a counterpart without the prefix, which the mirroring loop in
        /// the getter relies on.
        /// </summary>
        private readonly Dictionary<string, bool> _enableKeysCalibrationMatrix = new()
        {
            { "P1Target", false },
            { "P2Target", false },
            { "P3Target", false },
            { "P4Target", false },

            { "P1T0", false },
            { "P1T1", false },
            { "P1T2", false },
            { "P1T3", false },
            { "P2T0", false },
            { "P2T1", false },
            { "P2T2", false },
            { "P2T3", false },
            { "P3T0", false },
            { "P4T0", false },

            { "T0", false },
            { "T1", false },
            { "T2", false },
            { "T3", false },

            { "BtnP1T0", false },
            { "BtnP1T1", false },
            { "BtnP1T2", false },
            { "BtnP1T3", false },
            { "BtnP2T0", false },
            { "BtnP2T1", false },
            { "BtnP2T2", false },
            { "BtnP2T3", false },
            { "BtnP3T0", false },
            { "BtnP4T0", false },

            { "BtnT0", false },
            { "BtnT1", false },
            { "BtnT2", false },
            { "BtnT3", false },
        };
        /// <summary>
        /// Ranks the nonlinearity settings in ascending order; the getter compares these ranks with
        /// &gt;= and ==, so a higher order enables everything a lower one does.
        /// </summary>
        private readonly Dictionary<string, int> _nonlinearityOption = new()
        {
            { LINEAR, 0 },
            { QUADRATIC, 1 },
            { CUBIC, 2 }
        };
        /// <summary>
        /// Same ranking idea for temperature compensation, with None as rank 0 so that only the
        /// always-on inputs stay enabled.
        /// </summary>
        private readonly Dictionary<string, int> _temperatureCompensationOption = new()
        {
            { NONE, 0 },
            { LINEAR, 1 },
            { QUADRATIC, 2 },
            { CUBIC, 3 }
        };

        public BridgeCalibrationViewModel(IEventAgg eventAggregator, IRaa2s425xViewModel raa2s425x, IWindowManager windowManager)
        {
            DisplayName = "Calibration";
            _eventAggregator = eventAggregator;
            Raa2s425xViewModel = raa2s425x;
            _windowManager = windowManager;
        }

        public IRaa2s425xViewModel Raa2s425xViewModel { get; }

        /// <summary>
        /// Measure and MeasureTemp share this guard; the view re-reads it when Handle raises its
        /// change notification.
        /// </summary>
        public bool CanMeasure => Raa2s425xViewModel.IsConnected &&
            Raa2s425xViewModel.IsInCommandMode;

        public bool CanMeasureTemp => Raa2s425xViewModel.IsConnected &&
            Raa2s425xViewModel.IsInCommandMode;

        /// <summary>
        /// Only an exactly empty string hides the log; a null value differs from string.Empty and
        /// so still counts as showable.
        /// </summary>
        public bool CanShowCalibrationLog =>
            Raa2s425xViewModel.DataFieldMap["calibration_output_string"].ValueAsType?.ToString() != string.Empty;

        public bool CanWriteShadow => Raa2s425xViewModel.IsConnected &&
            Raa2s425xViewModel.IsInCommandMode;

        /// <summary>
        /// Derived enable state for the calibration inputs and their buttons, based on the two
        /// selected calibration options. It returns the same dictionary instance on every read, not
        /// a copy.
        /// </summary>
        public Dictionary<string, bool> EnableKeysCalibrationMatrix
        {
            get
            {
                // Both option values must be keys of the ranking tables, otherwise the indexer
                // throws; a null value cannot be used as a key either.
                var nlOption = _nonlinearityOption[Raa2s425xViewModel.DataFieldMap["calibration_nonlinearity_option"].ValueAsType?.ToString()];
                var tempCompOption = _temperatureCompensationOption[Raa2s425xViewModel.DataFieldMap["calibration_temperature_compensation_option"].ValueAsType?.ToString()];
                // Loops run over this snapshot of the keys while the dictionary's values are
                // rewritten.
                var keys = new List<string>(_enableKeysCalibrationMatrix.Keys);
                foreach (var key in keys)
                {
                    // Clears every entry first so that flags set for an earlier, higher option do
                    // not survive a switch to a lower one.
                    if (_enableKeysCalibrationMatrix[key])
                    {
                        _enableKeysCalibrationMatrix[key] = false;
                    }
                }

                // The first two points at the base temperature are needed at every option
                // combination.
                _enableKeysCalibrationMatrix["P1Target"] = true;
                _enableKeysCalibrationMatrix["P2Target"] = true;
                _enableKeysCalibrationMatrix["P1T0"] = true;
                _enableKeysCalibrationMatrix["P2T0"] = true;
                // Example: temperature compensation "Quadratic" (rank 2) passes this check and the
                // next one but not the Cubic check, enabling T0 to T2 and the P1/P2 entries for T1
                // and T2.
                if (tempCompOption >= _temperatureCompensationOption[LINEAR])
                {
                    _enableKeysCalibrationMatrix["P1T1"] = true;
                    _enableKeysCalibrationMatrix["P2T1"] = true;
                    _enableKeysCalibrationMatrix["T0"] = true;
                    _enableKeysCalibrationMatrix["T1"] = true;
                }
                if (tempCompOption >= _temperatureCompensationOption[QUADRATIC])
                {
                    _enableKeysCalibrationMatrix["P1T2"] = true;
                    _enableKeysCalibrationMatrix["P2T2"] = true;
                    _enableKeysCalibrationMatrix["T2"] = true;
                }
                if (tempCompOption == _temperatureCompensationOption[CUBIC])
                {
                    _enableKeysCalibrationMatrix["P1T3"] = true;
                    _enableKeysCalibrationMatrix["P2T3"] = true;
                    _enableKeysCalibrationMatrix["T3"] = true;
                }
                // Nonlinearity only adds extra points at T0: Quadratic adds P3, and Cubic adds
                // both P3 and P4 because it also passes this >= check.
                if (nlOption >= _nonlinearityOption[QUADRATIC])
                {
                    _enableKeysCalibrationMatrix["P3Target"] = true;
                    _enableKeysCalibrationMatrix["P3T0"] = true;
                }
                if (nlOption == _nonlinearityOption[CUBIC])
                {
                    _enableKeysCalibrationMatrix["P4Target"] = true;
                    _enableKeysCalibrationMatrix["P4T0"] = true;
                }

                // Runs after all input flags are final, so each button copies the enable state of
                // its input.
                foreach (var key in keys)
                {
                    if (key.StartsWith(BTN, StringComparison.InvariantCulture))
                    {
                        _enableKeysCalibrationMatrix[key] = _enableKeysCalibrationMatrix[key.Replace(BTN, string.Empty)];
                    }
                }
                return _enableKeysCalibrationMatrix;
            }
        }

        public bool IsHex
        {
            get => _isHex;
            // ConvertToShow reads _isHex, so every displayed coefficient and weight has to be
            // re-evaluated by the view when the mode flips.
            set
            {
                SetAndNotify(ref _isHex, value);
                NotifyOfPropertyChange("TxtBrsOffsWght3");
                NotifyOfPropertyChange("TxtBrsOffsWght2");
                NotifyOfPropertyChange("TxtBrsOffsWght1");
                NotifyOfPropertyChange("TxtBrsOffsWght0");
                NotifyOfPropertyChange("TxtBrsOffsCoeff3");
                NotifyOfPropertyChange("TxtBrsOffsCoeff2");
                NotifyOfPropertyChange("TxtBrsOffsCoeff1");
                NotifyOfPropertyChange("TxtBrsOffsCoeff0");
                NotifyOfPropertyChange("TxtBrsGainWght3");
                NotifyOfPropertyChange("TxtBrsGainWght2");
                NotifyOfPropertyChange("TxtBrsGainWght1");
                NotifyOfPropertyChange("TxtBrsGainWght0");
                NotifyOfPropertyChange("TxtBrsGainCoeff3");
                NotifyOfPropertyChange("TxtBrsGainCoeff2");
                NotifyOfPropertyChange("TxtBrsGainCoeff1");
                NotifyOfPropertyChange("TxtBrsGainCoeff0");
                NotifyOfPropertyChange("TxtBrsNonlinWght3");
                NotifyOfPropertyChange("TxtBrsNonlinWght2");
                NotifyOfPropertyChange("TxtBrsNonlinWght1");
                NotifyOfPropertyChange("TxtBrsNonlinWght0");
                NotifyOfPropertyChange("TxtBrsNonlinCoeff3");
                NotifyOfPropertyChange("TxtBrsNonlinCoeff2");
                NotifyOfPropertyChange("TxtBrsNonlinCoeff1");
                NotifyOfPropertyChange("TxtBrsNonlinCoeff0");
            }
        }

        /// <summary>
        /// Weights are shown with isWeight true (byte formatting in hex mode) and coefficients with
        /// false (16-bit formatting); several weights share a register field group such as Rx000D,
        /// while each coefficient has its own.
        /// </summary>
        public string TxtBrsOffsWght3 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000D.BrsOffsWght3"].ValueAsType?.ToString(), true);
        public string TxtBrsOffsWght2 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000D.BrsOffsWght2"].ValueAsType?.ToString(), true);
        public string TxtBrsOffsWght1 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000D.BrsOffsWght1"].ValueAsType?.ToString(), true);
        public string TxtBrsOffsWght0 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000D.BrsOffsWght0"].ValueAsType?.ToString(), true);

        public string TxtBrsOffsCoeff3 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000E.BrsOffsCoeff3"].ValueAsType?.ToString(), false);
        public string TxtBrsOffsCoeff2 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000F.BrsOffsCoeff2"].ValueAsType?.ToString(), false);
        public string TxtBrsOffsCoeff1 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0010.BrsOffsCoeff1"].ValueAsType?.ToString(), false);
        public string TxtBrsOffsCoeff0 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0011.BrsOffsCoeff0"].ValueAsType?.ToString(), false);

        public string TxtBrsGainWght3 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0012.BrsGainWght3"].ValueAsType?.ToString(), true);
        public string TxtBrsGainWght2 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0012.BrsGainWght2"].ValueAsType?.ToString(), true);
        public string TxtBrsGainWght1 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0012.BrsGainWght1"].ValueAsType?.ToString(), true);
        public string TxtBrsGainWght0 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0012.BrsGainWght0"].ValueAsType?.ToString(), true);

        public string TxtBrsGainCoeff3 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0013.BrsGainCoeff3"].ValueAsType?.ToString(), false);
        public string TxtBrsGainCoeff2 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0014.BrsGainCoeff2"].ValueAsType?.ToString(), false);
        public string TxtBrsGainCoeff1 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0015.BrsGainCoeff1"].ValueAsType?.ToString(), false);
        public string TxtBrsGainCoeff0 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0016.BrsGainCoeff0"].ValueAsType?.ToString(), false);

        public string TxtBrsNonlinWght3 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0017.BrsNonlinWght3"].ValueAsType?.ToString(), true);
        public string TxtBrsNonlinWght2 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0017.BrsNonlinWght2"].ValueAsType?.ToString(), true);
        public string TxtBrsNonlinWght1 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0017.BrsNonlinWght1"].ValueAsType?.ToString(), true);
        public string TxtBrsNonlinWght0 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0017.BrsNonlinWght0"].ValueAsType?.ToString(), true);

        public string TxtBrsNonlinCoeff3 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0018.BrsNonlinCoeff3"].ValueAsType?.ToString(), false);
        public string TxtBrsNonlinCoeff2 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0019.BrsNonlinCoeff2"].ValueAsType?.ToString(), false);
        public string TxtBrsNonlinCoeff1 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx001A.BrsNonlinCoeff1"].ValueAsType?.ToString(), false);
        public string TxtBrsNonlinCoeff0 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx001B.BrsNonlinCoeff0"].ValueAsType?.ToString(), false);

        /// <summary>
        /// Runs a full measurement cycle and stores the bridge result into the data field named by
        /// the parameter. It then stores the matching temperature reading into the field named by
        /// the parameter minus its first two characters, e.g. "P1T0" writes the temperature to
        /// "T0".
        /// </summary>
        public async Task Measure(object parameter)
        {
            try
            {
                // Disposing the loading view closes it once the cycle finishes, before the results
                // are copied.
                using (new LoadingViewModel("Measurement cycle started...", _windowManager))
                {
                    // The averaging setting is stored as text and is parsed with the invariant
                    // culture; a non-numeric value throws FormatException, which this method does
                    // not catch.
                    await Raa2s425xViewModel.Raa2s425xProduct.StartMeasurementCycle(Convert.ToInt32(Raa2s425xViewModel.DataFieldMap["calibration_average_option"].ValueAsType?.ToString(), System.Globalization.CultureInfo.InvariantCulture));
                }
                // SetAndLock is used on the target field, and the result is read from the output
                // memory only after the awaited cycle has completed.
                Raa2s425xViewModel.DataFieldMap[parameter.ToString()].SetAndLock(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx0001.CondRsltBrs"].ValueAsType?.ToString());

                var parameterName = parameter.ToString();
                SetTempReading(parameterName[2..]);
            }
            catch (PythonException e)
            {
                Raa2s425xViewModel.HandleLostCommunication(e);
            }
        }

        /// <summary>
        /// Temperature-only measurement for a parameter such as "T1": it runs a cycle with argument
        /// 0 rather than the averaging setting and then stores only the temperature result.
        /// </summary>
        public async Task MeasureTemp(object parameter)
        {
            try
            {
                using (new LoadingViewModel("Measurement cycle started...", _windowManager))
                {
                    await Raa2s425xViewModel.Raa2s425xProduct.StartMeasurementCycle(0);
                }
                SetTempReading(parameter.ToString());
            }
            catch (PythonException e)
            {
                Raa2s425xViewModel.HandleLostCommunication(e);
            }
        }

        /// <summary>
        /// Asks the device product to compute the bridge coefficients, then reports success or
        /// failure from the calibration output text.
        /// </summary>
        public async Task Calculate()
        {
            using (new LoadingViewModel("Calculating coefficients...", _windowManager))
            {
                await Raa2s425xViewModel.Raa2s425xProduct.Calibrate("Bridge");
            }

            // Both a successful and a failed run change the log, so the log button is refreshed.
            NotifyOfPropertyChange(nameof(CanShowCalibrationLog));

            // Success is decided only by the output text beginning with "Result = 0"; a null
            // output falls through ?? false to the failure alert.
            if (Raa2s425xViewModel.DataFieldMap["calibration_output_string"].ValueAsType?.ToString().StartsWith("Result = 0", StringComparison.InvariantCulture) ?? false)
            {
                Raa2s425xViewModel.SendStatusBarMessage("Calibration successful");
            }
            else
            {
                Raa2s425xViewModel.MessageBox.ShowAlert("Calibration failed", "Calibration Result");
            }
        }

        /// <summary>
        /// The dialog's result is discarded; the log is shown in a MessageViewModel.
        /// </summary>
        public void ShowCalibrationLog()
        {
            _ = _windowManager.ShowDialog(new MessageViewModel(Raa2s425xViewModel.DataFieldMap["calibration_output_string"].ValueAsType?.ToString()));
        }

        /// <summary>
        /// Shadow memory is overwritten only after the user answers yes; declining does nothing and
        /// shows no message.
        /// </summary>
        public async Task WriteShadow()
        {
            if (Raa2s425xViewModel.ShowQuestion("Do you want to overwrite device Shadow memory content?", "Shadow memory write"))
            {
                using (new LoadingViewModel("Writing Shadow...", _windowManager))
                {
                    // The two register bounds are passed to the parent view model unchanged.
                    await Raa2s425xViewModel.InternalWriteShadow(0x0D, 0x0F);
                }
            }
        }

        /// <summary>
        /// The three Can* guards read live connection state, so they only need re-notification;
        /// doing it synchronously on the UI thread lets bindings refresh even when the event is
        /// raised from another thread.
        /// </summary>
        public void Handle(ConnectionChanged e)
        {
            Execute.OnUIThreadSync(() =>
            {
                NotifyOfPropertyChange(nameof(CanMeasure));
                NotifyOfPropertyChange(nameof(CanMeasureTemp));
                NotifyOfPropertyChange(nameof(CanWriteShadow));
            });
        }

        /// <summary>
        /// Formats a raw data-field string for display. In decimal mode it returns the value
        /// unchanged, including null. In hex mode it returns "-" when parsing fails.
        /// </summary>
        internal virtual string ConvertToShow(string value, bool isWeight)
        {
            var txtChip = "-";

            if (_isHex)
            {
                if (isWeight)
                {
                    // Weights must fit in a byte: "12" becomes "0xC" with no padding, while "256"
                    // or "-1" fail to parse and show "-".
                    if (byte.TryParse(value, out var outValue))
                    {
                        txtChip = "0x" + outValue.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    // Coefficients parse as signed 16-bit and are padded to four hex digits; "300"
                    // becomes "0x012C", and "-1" becomes "0xFFFF" because the hex form of a
                    // negative short is its two's-complement bit pattern.
                    if (short.TryParse(value, out var outValue))
                    {
                        txtChip = "0x" + outValue.ToString("X04", System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            else
            {
                txtChip = value;
            }

            return txtChip;
        }

        /// <summary>
        /// Wires each data field the screen displays to a handler that re-raises the matching
        /// computed property. It also joins the event aggregator so that Handle(ConnectionChanged)
        /// is called.
        /// </summary>
        protected override void OnInitialActivate()
        {
            base.OnInitialActivate();

            // Both calibration option fields feed the enable matrix, so either one changing
            // triggers a rebuild on the view's next read.
            Raa2s425xViewModel.DataFieldMap["calibration_nonlinearity_option"].PropertyChanged += CalibrationMatrixChanged;
            Raa2s425xViewModel.DataFieldMap["calibration_temperature_compensation_option"].PropertyChanged += CalibrationMatrixChanged;

            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000D.BrsOffsWght3"].PropertyChanged += BrsOffsWght3_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000D.BrsOffsWght2"].PropertyChanged += BrsOffsWght2_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000D.BrsOffsWght1"].PropertyChanged += BrsOffsWght1_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000D.BrsOffsWght0"].PropertyChanged += BrsOffsWght0_PropertyChanged;

            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000E.BrsOffsCoeff3"].PropertyChanged += BrsOffsCoeff3_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000F.BrsOffsCoeff2"].PropertyChanged += BrsOffsCoeff2_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0010.BrsOffsCoeff1"].PropertyChanged += BrsOffsCoeff1_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0011.BrsOffsCoeff0"].PropertyChanged += BrsOffsCoeff0_PropertyChanged;

            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0012.BrsGainWght3"].PropertyChanged += BrsGainWght3_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0012.BrsGainWght2"].PropertyChanged += BrsGainWght2_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0012.BrsGainWght1"].PropertyChanged += BrsGainWght1_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0012.BrsGainWght0"].PropertyChanged += BrsGainWght0_PropertyChanged;

            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0013.BrsGainCoeff3"].PropertyChanged += BrsGainCoeff3_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0014.BrsGainCoeff2"].PropertyChanged += BrsGainCoeff2_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0015.BrsGainCoeff1"].PropertyChanged += BrsGainCoeff1_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0016.BrsGainCoeff0"].PropertyChanged += BrsGainCoeff0_PropertyChanged;

            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0017.BrsNonlinWght3"].PropertyChanged += BrsNonlinWght3_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0017.BrsNonlinWght2"].PropertyChanged += BrsNonlinWght2_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0017.BrsNonlinWght1"].PropertyChanged += BrsNonlinWght1_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0017.BrsNonlinWght0"].PropertyChanged += BrsNonlinWght0_PropertyChanged;

            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0018.BrsNonlinCoeff3"].PropertyChanged += BrsNonlinCoeff3_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0019.BrsNonlinCoeff2"].PropertyChanged += BrsNonlinCoeff2_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx001A.BrsNonlinCoeff1"].PropertyChanged += BrsNonlinCoeff1_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx001B.BrsNonlinCoeff0"].PropertyChanged += BrsNonlinCoeff0_PropertyChanged;

            // Subscribes after all field handlers are attached.
            _eventAggregator.Subscribe(this);
        }

        /// <summary>
        /// Detaches every handler attached in OnInitialActivate using the same keys, then leaves
        /// the event aggregator before the base close logic runs.
        /// </summary>
        protected override void OnClose()
        {
            // If any key is missing, the remaining detaches are skipped silently, but the
            // aggregator unsubscribe and base close below still run because they sit outside the
            // try.
            try
            {
                Raa2s425xViewModel.DataFieldMap["calibration_nonlinearity_option"].PropertyChanged -= CalibrationMatrixChanged;
                Raa2s425xViewModel.DataFieldMap["calibration_temperature_compensation_option"].PropertyChanged -= CalibrationMatrixChanged;

                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000D.BrsOffsWght3"].PropertyChanged -= BrsOffsWght3_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000D.BrsOffsWght2"].PropertyChanged -= BrsOffsWght2_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000D.BrsOffsWght1"].PropertyChanged -= BrsOffsWght1_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000D.BrsOffsWght0"].PropertyChanged -= BrsOffsWght0_PropertyChanged;

                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000E.BrsOffsCoeff3"].PropertyChanged -= BrsOffsCoeff3_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000F.BrsOffsCoeff2"].PropertyChanged -= BrsOffsCoeff2_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0010.BrsOffsCoeff1"].PropertyChanged -= BrsOffsCoeff1_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0011.BrsOffsCoeff0"].PropertyChanged -= BrsOffsCoeff0_PropertyChanged;

                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0012.BrsGainWght3"].PropertyChanged -= BrsGainWght3_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0012.BrsGainWght2"].PropertyChanged -= BrsGainWght2_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0012.BrsGainWght1"].PropertyChanged -= BrsGainWght1_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0012.BrsGainWght0"].PropertyChanged -= BrsGainWght0_PropertyChanged;

                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0013.BrsGainCoeff3"].PropertyChanged -= BrsGainCoeff3_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0014.BrsGainCoeff2"].PropertyChanged -= BrsGainCoeff2_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0015.BrsGainCoeff1"].PropertyChanged -= BrsGainCoeff1_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0016.BrsGainCoeff0"].PropertyChanged -= BrsGainCoeff0_PropertyChanged;

                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0017.BrsNonlinWght3"].PropertyChanged -= BrsNonlinWght3_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0017.BrsNonlinWght2"].PropertyChanged -= BrsNonlinWght2_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0017.BrsNonlinWght1"].PropertyChanged -= BrsNonlinWght1_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0017.BrsNonlinWght0"].PropertyChanged -= BrsNonlinWght0_PropertyChanged;

                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0018.BrsNonlinCoeff3"].PropertyChanged -= BrsNonlinCoeff3_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0019.BrsNonlinCoeff2"].PropertyChanged -= BrsNonlinCoeff2_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx001A.BrsNonlinCoeff1"].PropertyChanged -= BrsNonlinCoeff1_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx001B.BrsNonlinCoeff0"].PropertyChanged -= BrsNonlinCoeff0_PropertyChanged;
            }
            catch (KeyNotFoundException)
            {
            }
            _eventAggregator.Unsubscribe(this);
            base.OnClose();
        }

        /// <summary>
        /// Raised for either calibration option; the getter recomputes the whole matrix from both,
        /// so one handler serves both.
        /// </summary>
        private void CalibrationMatrixChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("EnableKeysCalibrationMatrix");
        }

        /// <summary>
        /// Each field handler ignores sender and event args and just re-raises the display property
        /// built from that field; the pairing between field key and Txt property name must match
        /// the property definitions above.
        /// </summary>
        private void BrsOffsWght3_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsOffsWght3");
        }

        private void BrsOffsWght2_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsOffsWght2");
        }

        private void BrsOffsWght1_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsOffsWght1");
        }

        private void BrsOffsWght0_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsOffsWght0");
        }

        private void BrsOffsCoeff3_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsOffsCoeff3");
        }

        private void BrsOffsCoeff2_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsOffsCoeff2");
        }

        private void BrsOffsCoeff1_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsOffsCoeff1");
        }

        private void BrsOffsCoeff0_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsOffsCoeff0");
        }

        private void BrsGainWght3_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsGainWght3");
        }

        private void BrsGainWght2_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsGainWght2");
        }

        private void BrsGainWght1_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsGainWght1");
        }

        private void BrsGainWght0_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsGainWght0");
        }

        private void BrsGainCoeff3_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsGainCoeff3");
        }

        private void BrsGainCoeff2_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsGainCoeff2");
        }

        private void BrsGainCoeff1_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsGainCoeff1");
        }

        private void BrsGainCoeff0_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsGainCoeff0");
        }

        private void BrsNonlinWght3_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsNonlinWght3");
        }

        private void BrsNonlinWght2_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsNonlinWght2");
        }

        private void BrsNonlinWght1_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsNonlinWght1");
        }

        private void BrsNonlinWght0_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsNonlinWght0");
        }

        private void BrsNonlinCoeff3_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsNonlinCoeff3");
        }

        private void BrsNonlinCoeff2_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsNonlinCoeff2");
        }

        private void BrsNonlinCoeff1_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsNonlinCoeff1");
        }

        private void BrsNonlinCoeff0_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("TxtBrsNonlinCoeff0");
        }

        /// <summary>
        /// Copies the temperature result selected by BrsCondTSel into the named field. A value of
        /// "0" picks the PTAT auto-zero result, and any other value, null included, picks the other
        /// temperature result. Measure and MeasureTemp both call this after their cycle has
        /// finished, so the output memory already holds the fresh result.
        /// </summary>
        private void SetTempReading(string parameter)
        {
            if (Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000C.BrsCondTSel"].ValueAsType?.ToString() == "0")
            {
                Raa2s425xViewModel.DataFieldMap[parameter].SetAndLock(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx0003.CondRsltPtatAzc"].ValueAsType?.ToString());
            }
            else
            {
                Raa2s425xViewModel.DataFieldMap[parameter].SetAndLock(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx0002.CondRsltTAzc"].ValueAsType?.ToString());
            }
        }
    }
}
