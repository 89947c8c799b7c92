/*
 * Backs an output configuration screen for one device by reading and writing named fields in the
 * shared data field map of the base device view model. Getters turn those fields into chart
 * tables, corner coordinates, clipping voltages and a picture path, and recompute them on every
 * read. Field change handlers are attached in OnInitialActivate and removed in OnClose, and they
 * re-raise the derived properties so bindings re-read them. Commands run device operations through
 * the product object behind a loading dialog. ConnectionChanged events refresh the command guards.
 * OnInitialActivate must run before either chart table is read, because it creates their columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ElmerexNET.Core.Events;
using RICBox.Core.Events;
using Stylet;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    /// <summary>
    /// Receives ConnectionChanged only after OnInitialActivate subscribes it to the event
    /// aggregator, and stops receiving it when OnClose unsubscribes it.
    /// </summary>
    public class OutputConfigViewModel : Screen, IHandleEvent<ConnectionChanged>
    {
        /// <summary>
        /// Window Manager
        /// </summary>
        internal IWindowManager _windowManager;

        /// <summary>
        /// Raising slope used to set the point coordinates XY.
        /// </summary>
        private const double RAISINGSLOPE = 0.25;

        /// <summary>
        /// Falling slope used to set the point coordinates XY.
        /// </summary>
        private const double FALLINGSLOPE = -0.2;

        /// <summary>
        /// Raising offset for the start coordinates X.
        /// </summary>
        private const double RAISINGOFFSET = 10;

        /// <summary>
        /// Falling offset for the start coordinates X.
        /// </summary>
        private const double FALLINGOFFSET = 90;

        /// <summary>
        /// Min value of the X data point on the chart graph.
        /// </summary>
        private const double GRAPHXMIN = -1000;

        /// <summary>
        /// Max value of the X data point on the chart graph.
        /// </summary>
        private const double GRAPHXMAX = 1000;

        /// <summary>
        /// Used to subscribe this instance on initial activation and to unsubscribe it on close; it
        /// is not used anywhere else.
        /// </summary>
        private readonly IEventAgg _eventAggregator;
        /// <summary>
        /// Holds the switch-out chart rows. The same instance is cleared and refilled on each
        /// ChartData read, and its three columns are created in OnInitialActivate.
        /// </summary>
        private readonly DataTable _dataSource = new ();
        /// <summary>
        /// Holds the two analog chart points. It is rebuilt on each ChartDataAnalog read, and its
        /// three columns are created in OnInitialActivate.
        /// </summary>
        private readonly DataTable _dataSourceAnalog = new ();

        /// <summary>
        /// Construct the ViewModel.
        /// </summary>
        /// <param name="eventAggregator">Event aggregator from ElmerexNET.</param>
        /// <param name="raa2s425x">Base view model for RAA2S425x.</param>
        /// <param name="windowManager">Window manager.</param>
        public OutputConfigViewModel(IEventAgg eventAggregator, IRaa2s425xViewModel raa2s425x, IWindowManager windowManager)
        {
            DisplayName = "Output Config";
            // The constructor only stores its dependencies. No field handlers or event
            // subscriptions are attached until the screen is first activated.
            _eventAggregator = eventAggregator;
            Raa2s425xViewModel = raa2s425x;
            _windowManager = windowManager;
        }

        /// <summary>
        /// Gets the base product view model (RAA2S425x only).
        /// </summary>
        public IRaa2s425xViewModel Raa2s425xViewModel { get; }

        /// <summary>
        /// Determines whether a Read Analog can execute.
        /// </summary>
        public bool CanReadAnalog
        {
            get
            {
                // Stylet uses this as the guard for the ReadAnalog action. A reading needs a
                // connection but not command mode, unlike SetDAC and WriteShadow. Handle re-raises
                // it when the connection changes.
                return Raa2s425xViewModel.IsConnected;
            }
        }

        /// <summary>
        /// Determines whether a Set DAC can execute.
        /// </summary>
        public bool CanSetDAC
        {
            get
            {
                // Guard for SetDAC. Both connection and command mode are required, and only a
                // ConnectionChanged event refreshes it.
                return Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsInCommandMode;
            }
        }

        /// <summary>
        /// Determines whether a Show Calibration Log can execute.
        /// </summary>
        public bool CanShowCalibrationLog
        {
            get
            {
                // Guard for ShowCalibrationLog. Calculate re-raises it after each calibration run,
                // because that run rewrites the log field.
                return Raa2s425xViewModel.DataFieldMap["calibration_output_string"].ValueAsType?.ToString() != string.Empty;
            }
        }

        /// <summary>
        /// Determines whether a Shadow Write can execute.
        /// </summary>
        public bool CanWriteShadow
        {
            get
            {
                // Guard for WriteShadow, with the same condition as CanSetDAC. It is refreshed
                // only by Handle.
                return Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsInCommandMode;
            }
        }

        /// <summary>
        /// Determines whether a checkbox <see cref="IsSwitchOut"/> is displaying.
        /// </summary>
        public bool IsSwitchOut
        {
            get
            {
                // Compares the string form of the field, so a null value gives false.
                // ModeOutVM_PropertyChanged re-raises it when the field changes.
                return Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.AnaMd"].ValueAsType?.ToString() == "1";
            }
        }

        /// <summary>
        /// Determines whether a checkbox <see cref="IsAnalogOutHidden"/> is displaying.
        /// </summary>
        public bool IsAnalogOutHidden
        {
            get
            {
                // Uses the same condition as IsSwitchOut and is re-raised together with it by
                // ModeOutVM_PropertyChanged.
                return Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.AnaMd"].ValueAsType?.ToString() == "1";
            }
        }

        /// <summary>
        /// Gets a value indicating whether the Analog button is selected.
        /// </summary>
        public bool IsAnalogOut
        {
            get
            {
                // True only when both mode fields read "0". Changes to either field re-raise it,
                // through OutMd_PropertyChanged or ModeOutVM_PropertyChanged.
                return Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.AnaMd"].ValueAsType?.ToString() == "0"
                    && Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.OutMd"].ValueAsType?.ToString() == "0";
            }
        }

        /// <summary>
        /// Gets the datasource for the switch out graph chart.
        /// </summary>
        public DataTable ChartData
        {
            get
            {
                // Clear removes the rows but keeps the columns. If any of the four fields below
                // fails to parse, the table is returned with no rows.
                _dataSource.Clear();
                if (double.TryParse(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0024.SwitchDly0Sel"].ValueAsType?.ToString(), out var switchDly0Value)
                    && double.TryParse(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0024.SwitchDly1Sel"].ValueAsType?.ToString(), out var switchDly1Value)
                    && double.TryParse(Raa2s425xViewModel.DataFieldMap["switch_out_level0"].ValueAsType?.ToString(), out var level0Value)
                    && double.TryParse(Raa2s425xViewModel.DataFieldMap["switch_out_level1"].ValueAsType?.ToString(), out var level1Value))
                {
                    // With switchInput at 100 and no offset, each Y equals its level value, so
                    // level1 = 80 gives Y = 80.
                    double switchInput = Math.Abs(100);
                    const double switchInputOffset = 0;

                    // input point coordinates Y
                    var input1Point1YCoordinate = (switchInput * level1Value / 100) + switchInputOffset;
                    var input1Point0YCoordinate = (switchInput * level0Value / 100) + switchInputOffset;

                    // The chart draws at level0 as the off level and at level1 as the on level.
                    var input2Point0YCoordinate = input1Point0YCoordinate;
                    var input2Point1YCoordinate = input1Point1YCoordinate;

                    // out point coordinates X
                    var outPoints0XCoordinate = OutFirstOnFront;
                    var outPoints1XCoordinate = OutFirstOffFront;
                    var outPoints2XCoordinate = OutSecondOnFront;
                    var outPoints3XCoordinate = OutSecondOffFront;

                    // Sorts the first pair so the pulse runs left to right. In window mode, with
                    // threshold0 = 40, threshold1 = 60 and hysteresis 5, OnFront = 65 * 0.25 + 10
                    // = 26.25 and OffFront = 40 * 0.25 + 10 = 20, so the pair swaps to 20 and
                    // 26.25.
                    if (outPoints0XCoordinate > outPoints1XCoordinate)
                    {
                        outPoints0XCoordinate = OutFirstOffFront;
                        outPoints1XCoordinate = OutFirstOnFront;
                    }

                    // Sorts the second pair the same way. With the same inputs, OnFront = 35 *
                    // -0.2 + 90 = 83 and OffFront = 60 * -0.2 + 90 = 78, so the pair becomes 78
                    // and 83.
                    if (outPoints2XCoordinate > outPoints3XCoordinate)
                    {
                        outPoints2XCoordinate = OutSecondOffFront;
                        outPoints3XCoordinate = OutSecondOnFront;
                    }

                    // Uses the unsorted values; IsRangesOverlap orders each pair itself. In the
                    // example above, 20..26.25 and 78..83 do not overlap.
                    var isIntersection = IsRangesOverlap(OutFirstOnFront, OutFirstOffFront, OutSecondOnFront, OutSecondOffFront);

                    // Left anchor at the chart's minimum X, drawn at the off level.
                    _dataSource.Rows.Add(string.Empty, GRAPHXMIN, input2Point0YCoordinate);

                    // Draws the first pulse: a vertical rise at its left edge, then, unless it is
                    // merged, a fall at its right edge.
                    if (IsSwitch0Exists)
                    {
                        // Both edges of the first pulse are shifted right by 0.8 times
                        // SwitchDly1Sel. The second pulse uses SwitchDly0Sel instead. For example,
                        // a delay of 5 moves an edge at 20 to 24.
                        _dataSource.Rows.Add(string.Empty, outPoints0XCoordinate + (0.8 * switchDly1Value), input2Point0YCoordinate);
                        _dataSource.Rows.Add(string.Empty, outPoints0XCoordinate + (0.8 * switchDly1Value), input2Point1YCoordinate);

                        // When the second pulse exists in window mode and overlaps the first, the
                        // first pulse's fall and the second pulse's rise are both left out. The
                        // line then stays at level1 from the first rise until the second fall,
                        // drawing one merged pulse.
                        if (!IsWindowModeAndIsSwitch1Exists || !isIntersection)
                        {
                            _dataSource.Rows.Add(string.Empty, outPoints1XCoordinate + (0.8 * switchDly1Value), input2Point1YCoordinate);
                            _dataSource.Rows.Add(string.Empty, outPoints1XCoordinate + (0.8 * switchDly1Value), input2Point0YCoordinate);
                        }
                    }

                    // The second pulse is drawn only in window mode, and only when
                    // ThresholdHysteresis0 rounds below 100.
                    if (IsWindowModeAndIsSwitch1Exists)
                    {
                        if (!isIntersection)
                        {
                            _dataSource.Rows.Add(string.Empty, outPoints2XCoordinate + (0.8 * switchDly0Value), input2Point0YCoordinate);
                            _dataSource.Rows.Add(string.Empty, outPoints2XCoordinate + (0.8 * switchDly0Value), input2Point1YCoordinate);
                        }

                        // The second pulse's falling edge is always drawn, so a merged pulse
                        // closes here.
                        _dataSource.Rows.Add(string.Empty, outPoints3XCoordinate + (0.8 * switchDly0Value), input2Point1YCoordinate);
                        _dataSource.Rows.Add(string.Empty, outPoints3XCoordinate + (0.8 * switchDly0Value), input2Point0YCoordinate);
                    }

                    // Right anchor at the chart's maximum X, back at the off level. In non-window
                    // mode with threshold0 = 40, hysteresis 5 and zero delays, the rows are X =
                    // -1000, 20, 20, 83, 83, 1000.
                    _dataSource.Rows.Add(string.Empty, GRAPHXMAX, input2Point0YCoordinate);
                }

                // The same table instance is returned each time, so Graph_PropertyChanged raising
                // ChartData makes the binding read it again and rebuild it.
                return _dataSource;
            }
        }

        /// <summary>
        /// Gets the calculate of after-subtraction value necessary for the hysteresis in the switch-out in 0 mode.
        /// </summary>
        public double ThresholdHysteresis0
        {
            get
            {
                // Returns double.MinValue when either field fails to parse. The front getters
                // treat that as below zero.
                var retValue = double.MinValue;
                if (double.TryParse(Raa2s425xViewModel.DataFieldMap["switch_out_threshold0"].ValueAsType?.ToString(), out var threshold0Value))
                {
                    if (double.TryParse(Raa2s425xViewModel.DataFieldMap["switch_out_hysteresis"].ValueAsType?.ToString(), out var hysteresisValue))
                    {
                        // For example, threshold0 = 40.5 and hysteresis 5 give 35.5. A midpoint
                        // such as 35.125 rounds away from zero to 35.13.
                        retValue = Math.Round(threshold0Value - hysteresisValue, 2, MidpointRounding.AwayFromZero);
                    }
                }

                return retValue;
            }
        }

        /// <summary>
        /// Gets the calculate of after-subtraction value necessary for the hysteresis in the switch-out in 1 mode.
        /// </summary>
        public double ThresholdHysteresis1
        {
            get
            {
                // Returns double.MinValue when a parse fails; otherwise it returns threshold1 plus
                // the hysteresis, rounded to two decimals.
                var retValue = double.MinValue;
                if (double.TryParse(Raa2s425xViewModel.DataFieldMap["switch_out_threshold1"].ValueAsType?.ToString(), out var threshold1Value))
                {
                    if (double.TryParse(Raa2s425xViewModel.DataFieldMap["switch_out_hysteresis"].ValueAsType?.ToString(), out var hysteresisValue))
                    {
                        // For example, threshold1 = 60 and hysteresis 5 give 65. A result of 100
                        // or more makes OutFirstOnFront return GRAPHXMAX and makes IsSwitch0Exists
                        // false when OnFront lies left of OffFront.
                        retValue = Math.Round(threshold1Value + hysteresisValue, 2, MidpointRounding.AwayFromZero);
                    }
                }

                return retValue;
            }
        }

        /// <summary>
        /// Gets the OutFirstOnFront coordinates X for the chart.
        /// </summary>
        public double OutFirstOnFront
        {
            get
            {
                // In window mode the first rising edge comes from threshold1 plus the hysteresis,
                // not from threshold0.
                if (IsWindowMode)
                {
                    /* In window mode for threshold 0, when the hysteresis value calculation for window mode
                     * on threshold 1 reaches the value of 100 or more, always set the max value for the OutFirstOnFront.
                     */
                    return ThresholdHysteresis1 < 100 ? (ThresholdHysteresis1 * RAISINGSLOPE) + RAISINGOFFSET : GRAPHXMAX;
                }

                // Returns double.MinValue when threshold0 fails to parse. That value then passes
                // into ChartData unchanged.
                var retValue = double.MinValue;
                if (double.TryParse(Raa2s425xViewModel.DataFieldMap["switch_out_threshold0"].ValueAsType?.ToString(), out var threshold0Value))
                {
                    // The rising mapping is X = 0.25 * t + 10, so t = 0 gives 10 and t = 100 gives
                    // 35. For example, t = 40 gives 20.
                    retValue = (threshold0Value * RAISINGSLOPE) + RAISINGOFFSET;
                }

                return retValue;
            }
        }

        /// <summary>
        /// Gets the OutFirstOffFront coordinates X for the chart.
        /// </summary>
        public double OutFirstOffFront
        {
            get
            {
                // In window mode the first falling edge uses threshold0 on the rising mapping, so
                // it can fall left of OutFirstOnFront. ChartData swaps the pair when that happens.
                if (IsWindowMode)
                {
                    var retValue = double.MinValue;
                    if (double.TryParse(Raa2s425xViewModel.DataFieldMap["switch_out_threshold0"].ValueAsType?.ToString(), out var threshold0Value))
                    {
                        // Values of 100 or more map to GRAPHXMAX, which puts the edge at the
                        // chart's right end.
                        retValue = threshold0Value < 100 ? (threshold0Value * RAISINGSLOPE) + RAISINGOFFSET : GRAPHXMAX;
                    }

                    return retValue;
                }

                // In non-window mode the edge uses threshold0 minus the hysteresis on the falling
                // mapping X = -0.2 * t + 90. For example, 35 gives 83, and a parse failure
                // (MinValue) gives GRAPHXMAX.
                return ThresholdHysteresis0 >= 0 ? (ThresholdHysteresis0 * FALLINGSLOPE) + FALLINGOFFSET : GRAPHXMAX;
            }
        }

        /// <summary>
        /// Gets the OutSecondOnFront coordinates X for the chart.
        /// </summary>
        public double OutSecondOnFront
        {
            get
            {
                // Uses the same formula as the non-window OutFirstOffFront, so in non-window mode
                // both return the same X.
                return ThresholdHysteresis0 >= 0 ? (ThresholdHysteresis0 * FALLINGSLOPE) + FALLINGOFFSET : GRAPHXMAX;
            }
        }

        /// <summary>
        /// Gets the OutSecondOffFront coordinates X for the chart.
        /// </summary>
        public double OutSecondOffFront
        {
            get
            {
                var retValue = double.MinValue;
                if (double.TryParse(Raa2s425xViewModel.DataFieldMap["switch_out_threshold1"].ValueAsType?.ToString(), out var threshold1Value))
                {
                    // Falling mapping of threshold1; for example, 60 gives 78. It returns
                    // GRAPHXMAX at 100 or more, and double.MinValue if the field does not parse.
                    retValue = threshold1Value < 100 ? (threshold1Value * FALLINGSLOPE) + FALLINGOFFSET : GRAPHXMAX;
                }

                return retValue;
            }
        }

        /// <summary>
        /// Gets a value indicating whether it's a switch mode window.
        /// </summary>
        public bool IsWindowMode
        {
            get
            {
                // Read by almost every chart getter. The SwitchMd field is watched through
                // Graph_PropertyChanged.
                return Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.SwitchMd"].ValueAsType?.ToString() == "1";
            }
        }

        /// <summary>
        /// Gets a value indicating whether Switch 0 is existing.
        /// </summary>
        public bool IsSwitch0Exists
        {
            get
            {
                // In window mode, the limit check uses whichever threshold sets the first pulse's
                // left X. That is threshold1 plus the hysteresis when OnFront lies left of
                // OffFront, and threshold0 otherwise.
                if (IsWindowMode)
                {
                    if (OutFirstOnFront < OutFirstOffFront)
                    {
                        // For example, threshold1 = 98 and hysteresis 5 give 103, so the first
                        // pulse is not drawn.
                        return Math.Round(ThresholdHysteresis1, 2, MidpointRounding.AwayFromZero) < 100;
                    }

                    var retValue = false;

                    if (double.TryParse(Raa2s425xViewModel.DataFieldMap["switch_out_threshold0"].ValueAsType?.ToString(), out var threshold0Value))
                    {
                        retValue = Math.Round(threshold0Value, 2, MidpointRounding.AwayFromZero) < 100;
                    }

                    return retValue;
                }
                else
                {
                    var retValue = false;

                    // In non-window mode the first pulse exists while threshold0 rounds below 100,
                    // so 99.996 rounds to 100.00 and counts as absent.
                    if (double.TryParse(Raa2s425xViewModel.DataFieldMap["switch_out_threshold0"].ValueAsType?.ToString(), out var threshold0Value))
                    {
                        retValue = Math.Round(threshold0Value, 2, MidpointRounding.AwayFromZero) < 100;
                    }

                    return retValue;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether Switch 1 is existing.
        /// </summary>
        public bool IsSwitch1Exists
        {
            get
            {
                // If a field fails to parse, ThresholdHysteresis0 is double.MinValue, which is
                // below 100, so this returns true.
                return Math.Round(ThresholdHysteresis0, 2, MidpointRounding.AwayFromZero) < 100;
            }
        }

        /// <summary>
        /// Gets the value indicating whether it's a switch window mode with Switch 1 exists.
        /// </summary>
        public bool IsWindowModeAndIsSwitch1Exists
        {
            get
            {
                // Gates the second pulse and the merge logic in ChartData.
                return IsWindowMode && IsSwitch1Exists;
            }
        }

        /// <summary>
        /// Gets the datasource for the analog graph chart.
        /// </summary>
        public DataTable ChartDataAnalog
        {
            get
            {
                // Clear keeps the columns created in OnInitialActivate. Each row holds an empty
                // label, a DAC setting as X and the matching reading as Y.
                _dataSourceAnalog.Clear();
                // The min DAC setting pairs with the low reading and the max setting with the high
                // reading. The raw field values are passed for the DataTable to store in its
                // double columns.
                _dataSourceAnalog.Rows.Add(string.Empty, Raa2s425xViewModel.DataFieldMap["analog_out_set_dac_min"].ValueAsType, Raa2s425xViewModel.DataFieldMap["analog_out_reading_low"].ValueAsType);
                _dataSourceAnalog.Rows.Add(string.Empty, Raa2s425xViewModel.DataFieldMap["analog_out_set_dac_max"].ValueAsType, Raa2s425xViewModel.DataFieldMap["analog_out_reading_high"].ValueAsType);
                return _dataSourceAnalog;
            }
        }

        /// <summary>
        /// Gets the output max clipping limit voltage value besed on max limit percentage and vdde.
        /// </summary>
        public double MaxOutputClippingLimitVolts
        {
            get
            {
                // Returns double.MaxValue when vdde or the limit fails to parse.
                var retValue = double.MaxValue;
                if (double.TryParse(Raa2s425xViewModel.DataFieldMap["vdde"].ValueAsType?.ToString(), out var vdde))
                {
                    if (double.TryParse(Raa2s425xViewModel.DataFieldMap["analog_out_output_clipping_limit_max"].ValueAsType?.ToString(), out var maxClippingLimit))
                    {
                        // The limit is a percentage of vdde; for example, vdde = 5 and a limit of
                        // 90 give 4.5 volts.
                        retValue = Math.Round((vdde * (maxClippingLimit / 100)), 2, MidpointRounding.AwayFromZero);
                    }
                }

                return retValue;
            }
        }

        /// <summary>
        /// Gets the output min clipping limit voltage based on min limit percentage and vdde.
        /// </summary>
        public double MinOutputClippingLimitVolts
        {
            get
            {
                // Returns double.MinValue when a parse fails. The formula is the same as for the
                // max limit, so vdde = 5 and a limit of 10 give 0.5 volts.
                var retValue = double.MinValue;
                if (double.TryParse(Raa2s425xViewModel.DataFieldMap["vdde"].ValueAsType?.ToString(), out var vdde))
                {
                    if (double.TryParse(Raa2s425xViewModel.DataFieldMap["analog_out_output_clipping_limit_min"].ValueAsType?.ToString(), out var minClippingLimit))
                    {
                        retValue = Math.Round((vdde * (minClippingLimit / 100)), 2, MidpointRounding.AwayFromZero);
                    }
                }

                return retValue;
            }
        }

        /// <summary>
        /// Gets the output path image source based on the settings.
        /// </summary>
        public string ImageSource
        {
            get
            {
                // Any exception while reading the fields leaves the result as an empty string.
                string retValue = string.Empty;
                try
                {
                    var oMode = Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.OutMd"].ValueAsType?.ToString();
                    var winModValueShadow = Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.OwiWinMd"].ValueAsType?.ToString();
                    var aovTimeSelValueShadow = Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.AovTimeSel"].ValueAsType?.ToString();
                    var analogDrMode = Raa2s425xViewModel.DataFieldMap["analog_out_dr_md"].ValueAsType?.ToString();

                    // Only the "0" output mode chooses among the analog pictures. Any other value,
                    // null included, selects the single picture in the else branch.
                    if (oMode == "0")
                    {
                        // Drive mode "0" selects the LDR pictures and any other value the UDR
                        // ones. The exception is window mode with AovTimeSel "0", where both
                        // branches return the same picture.
                        if (analogDrMode == "0")
                        {
                            if (winModValueShadow == "0")
                            {
                                if (aovTimeSelValueShadow == "0")
                                {
                                    retValue = "/RICBox.Product.R_RAA2S425x;component/Pictures/OutMd-ANA_OwiWinMd-1stRslt_AovTimeSel-0_LDR.png";
                                }
                                else
                                {
                                    retValue = "/RICBox.Product.R_RAA2S425x;component/Pictures/OutMd-ANA_OwiWinMd-1stRslt_AovTimeSel-X_LDR.png";
                                }
                            }
                            else
                            {
                                if (aovTimeSelValueShadow == "0")
                                {
                                    retValue = "/RICBox.Product.R_RAA2S425x;component/Pictures/OutMd-ANA_OwiWinMd-StrtWin_AovTimeSel-0.png";
                                }
                                else
                                {
                                    retValue = "/RICBox.Product.R_RAA2S425x;component/Pictures/OutMd-ANA_OwiWinMd-StrtWin_AovTimeSel-X_LDR.png";
                                }
                            }
                        }
                        else
                        {
                            if (winModValueShadow == "0")
                            {
                                if (aovTimeSelValueShadow == "0")
                                {
                                    retValue = "/RICBox.Product.R_RAA2S425x;component/Pictures/OutMd-ANA_OwiWinMd-1stRslt_AovTimeSel-0_UDR.png";
                                }
                                else
                                {
                                    retValue = "/RICBox.Product.R_RAA2S425x;component/Pictures/OutMd-ANA_OwiWinMd-1stRslt_AovTimeSel-X_UDR.png";
                                }
                            }
                            else
                            {
                                if (aovTimeSelValueShadow == "0")
                                {
                                    retValue = "/RICBox.Product.R_RAA2S425x;component/Pictures/OutMd-ANA_OwiWinMd-StrtWin_AovTimeSel-0.png";
                                }
                                else
                                {
                                    retValue = "/RICBox.Product.R_RAA2S425x;component/Pictures/OutMd-ANA_OwiWinMd-StrtWin_AovTimeSel-X_UDR.png";
                                }
                            }
                        }
                    }
                    else
                    {
                        retValue = "/RICBox.Product.R_RAA2S425x;component/Pictures/OutMd-OWI.png";
                    }
                }
                catch
                {
                    /* Field does not exist. */
                }

                return retValue;
            }
        }

        /// <summary>
        /// Read Analog method.
        /// </summary>
        /// <param name="parameter">ReadAnalog HW Command parameter.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public async Task ReadAnalog(object parameter)
        {
            try
            {
                // The loading dialog stays up only while the device call runs and is closed by
                // Dispose when the using block ends.
                using (new LoadingViewModel("Acquiring an analog reading...", _windowManager))
                {
                    // A parameter whose string form is "Max" reads into the high reading field;
                    // any other value reads into the low field. The field's canonical name is what
                    // gets passed to the product.
                    if (parameter.ToString() == "Max")
                    {
                        await Raa2s425xViewModel.Raa2s425xProduct.ReadAnalog(Raa2s425xViewModel.DataFieldMap["analog_out_reading_high"].CanonicalName);
                    }
                    else
                    {
                        await Raa2s425xViewModel.Raa2s425xProduct.ReadAnalog(Raa2s425xViewModel.DataFieldMap["analog_out_reading_low"].CanonicalName);
                    }
                }

                // Blocks the calling thread for 200 ms after the dialog has closed.
                Thread.Sleep(200);
            }
            catch (Python.Runtime.PythonException ex)
            {
                // Only Python runtime errors are caught; they are passed to the base view model's
                // lost-communication handling.
                Raa2s425xViewModel.HandleLostCommunication(ex);
            }
        }

        /// <summary>
        /// Set DAC method.
        /// </summary>
        /// <param name="parameter">SetDAC HW Command parameter.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public async Task SetDAC(object parameter)
        {
            /* Formula to calculate hexdecimal dac number from user input
             * Number of bits is 12
             * So, 2 power of 12 = 4096, then minus 1 =4095
             * Return 12-bits of value in hexdecimal and should not more than 4095
             * 4095 = 0xFFF (in hexdecimal).
             * Example: user input 70 %,
             * round (70 / 100 * 4095) = round(2866.5) = 2867 (dac number in integer)
             */
            var maxDac = (int)(Math.Pow(2, 12) - 1);

            // Computes the DAC code before any device call. A field that fails to parse shows an
            // error and returns without calling the device.
            var dac_number = 0;
            if (parameter.ToString() == "Max")
            {
                if (double.TryParse(Raa2s425xViewModel.DataFieldMap["analog_out_set_dac_max"].ValueAsType?.ToString(), out var tempMaxVal))
                {
                    // Full scale is 4095, so 100 gives 4095 and 0 gives 0. Halves round away from
                    // zero.
                    dac_number = (int)Math.Round((tempMaxVal / 100 * maxDac), 0, MidpointRounding.AwayFromZero);
                }
                else
                {
                    Raa2s425xViewModel.MessageBox.ShowError("Invalid max value.", "Set DAC Error");
                    return;
                }
            }
            else
            {
                if (double.TryParse(Raa2s425xViewModel.DataFieldMap["analog_out_set_dac_min"].ValueAsType?.ToString(), out var tempMinVal))
                {
                    dac_number = (int)Math.Round((tempMinVal / 100 * maxDac), 0, MidpointRounding.AwayFromZero);
                }
                else
                {
                    Raa2s425xViewModel.MessageBox.ShowError("Invalid min value.", "Set DAC Error");
                    return;
                }
            }

            try
            {
                using (new LoadingViewModel("Setting DAC...", _windowManager))
                {
                    // The pause runs inside the using block, so the loading dialog stays open
                    // through it.
                    await Raa2s425xViewModel.Raa2s425xProduct.SetDAC(dac_number);
                    Thread.Sleep(80);
                }
            }
            catch (Python.Runtime.PythonException ex)
            {
                // The same lost-communication handling as ReadAnalog. Parse errors are reported
                // earlier, before this try block.
                Raa2s425xViewModel.HandleLostCommunication(ex);
            }
        }

        /// <summary>
        /// Calculate and apply the DAC targets method.
        /// </summary>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public async Task CalculateDACTargets()
        {
            // Takes a snapshot of the four targets before calibration, because the Calibrate call
            // is followed by reading these same fields as the updated targets.
            object[] DAC_targets_old = new object[]
            {
                Raa2s425xViewModel.DataFieldMap["P1Target"].ValueAsType,
                Raa2s425xViewModel.DataFieldMap["P2Target"].ValueAsType,
                Raa2s425xViewModel.DataFieldMap["P3Target"].ValueAsType,
                Raa2s425xViewModel.DataFieldMap["P4Target"].ValueAsType,
            };

            try
            {
                using (new LoadingViewModel("Calculating targets...", _windowManager))
                {
                    // Only this call sits inside the loading dialog. The question dialog opens
                    // after the dialog closes and a 100 ms pause.
                    await Raa2s425xViewModel.Raa2s425xProduct.Calibrate("DacTargets");
                }

                Thread.Sleep(100);
                // The dialog lists the snapshot as the previous targets and the current field
                // values as the updated ones. The result is true when the user chooses Update.
                var result = Raa2s425xViewModel.ShowQuestion(
                    "Click \"Update\" to apply the updated targets to the Calibration window.",
                    "Calculate and Apply New DAC Targets",
                    QuestionOptions.UpdateCancel,
                    $"Previous Calibration Targets:\r\n" +
                    $"P1 = {DAC_targets_old[0]} %\r\n" +
                    $"P2 = {DAC_targets_old[1]} %\r\n" +
                    $"P3 = {DAC_targets_old[2]} %\r\n" +
                    $"P4 = {DAC_targets_old[3]} %\r\n\r\n" +
                    $"Updated Calibration Targets:\r\n" +
                    $"P1 = {Raa2s425xViewModel.DataFieldMap["P1Target"].ValueAsType} %\r\n" +
                    $"P2 = {Raa2s425xViewModel.DataFieldMap["P2Target"].ValueAsType} %\r\n" +
                    $"P3 = {Raa2s425xViewModel.DataFieldMap["P3Target"].ValueAsType} %\r\n" +
                    $"P4 = {Raa2s425xViewModel.DataFieldMap["P4Target"].ValueAsType} %\r\n\r\n");

                // On Update the new values are kept and only a status message is sent.
                if (result)
                {
                    Raa2s425xViewModel.SendStatusBarMessage("Targets updated");
                }
                else
                {
                    // On Cancel each target is written back from the snapshot through SetAndLock,
                    // in the order P1 to P4.
                    Raa2s425xViewModel.DataFieldMap["P1Target"].SetAndLock(DAC_targets_old[0]);
                    Raa2s425xViewModel.DataFieldMap["P2Target"].SetAndLock(DAC_targets_old[1]);
                    Raa2s425xViewModel.DataFieldMap["P3Target"].SetAndLock(DAC_targets_old[2]);
                    Raa2s425xViewModel.DataFieldMap["P4Target"].SetAndLock(DAC_targets_old[3]);
                }
            }
            catch (Python.Runtime.PythonException)
            {
                // A Python error from the calibration call or the dialog shows this error. The
                // targets are then not restored from the snapshot.
                Raa2s425xViewModel.MessageBox.ShowError("Targets calculation failed", "Calculate and Apply New DAC Targets");
            }
        }

        /// <summary>
        /// Calculate method.
        /// </summary>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public async Task Calculate()
        {
            // This method has no catch, so an exception from the calibration call propagates to
            // the caller after the dialog closes.
            using (new LoadingViewModel("Calculating coefficients...", _windowManager))
            {
                await Raa2s425xViewModel.Raa2s425xProduct.Calibrate("Bridge");
            }

            // Both a successful and a failed run change the log, so the log button is refreshed.
            NotifyOfPropertyChange(nameof(CanShowCalibrationLog));

            // Success is read from the log text: it must start with "Result = 0" under invariant
            // culture. A null log counts as failure through the null-coalescing false.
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
        /// Show the Calibration Log.
        /// </summary>
        public void ShowCalibrationLog()
        {
            // Opens a modal dialog with the log text. The button is available through the
            // CanShowCalibrationLog guard.
            _windowManager.ShowDialog(new MessageViewModel(Raa2s425xViewModel.DataFieldMap["calibration_output_string"].ValueAsType?.ToString()));
        }

        /// <summary>
        /// Write Shadow method.
        /// </summary>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public async Task WriteShadow()
        {
            // The write runs only when the user answers Yes. The arguments passed to
            // InternalWriteShadow are fixed here.
            if (Raa2s425xViewModel.ShowQuestion("Do you want to overwrite device Shadow memory content?", "Shadow memory write", QuestionOptions.YesNo, null))
            {
                using (new LoadingViewModel("Writing Shadow...", _windowManager))
                {
                    await Raa2s425xViewModel.InternalWriteShadow(13, 15);
                }
            }
        }

        /// <inheritdoc/>
        public void Handle(ConnectionChanged e)
        {
            // The event can arrive off the UI thread, so the guard notifications are run
            // synchronously on the UI thread. CanShowCalibrationLog does not depend on the
            // connection and is not raised here.
            Execute.OnUIThreadSync(() =>
            {
                NotifyOfPropertyChange(nameof(CanReadAnalog));
                NotifyOfPropertyChange(nameof(CanSetDAC));
                NotifyOfPropertyChange(nameof(CanWriteShadow));
            });
        }

        /// <summary>
        /// Stylet calls this only on the first activation, so handlers, columns and the
        /// subscription are set up once. Adding the same columns a second time would throw a
        /// duplicate column name exception.
        /// </summary>
        protected override void OnInitialActivate()
        {
            base.OnInitialActivate();
            // The OutMd field drives two things, IsAnalogOut and the picture, so it gets two
            // handlers.
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.OutMd"].PropertyChanged += OutMd_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.OutMd"].PropertyChanged += ImageSource_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.OwiWinMd"].PropertyChanged += ImageSource_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.AovTimeSel"].PropertyChanged += ImageSource_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["analog_out_dr_md"].PropertyChanged += ImageSource_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.AnaMd"].PropertyChanged += ModeOutVM_PropertyChanged;
            // Every input read by the chart getters, including both delays and SwitchMd, routes to
            // Graph_PropertyChanged.
            Raa2s425xViewModel.DataFieldMap["switch_out_threshold0"].PropertyChanged += Graph_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["switch_out_threshold1"].PropertyChanged += Graph_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["switch_out_hysteresis"].PropertyChanged += Graph_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["switch_out_level0"].PropertyChanged += Graph_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["switch_out_level1"].PropertyChanged += Graph_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0024.SwitchDly0Sel"].PropertyChanged += Graph_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0024.SwitchDly1Sel"].PropertyChanged += Graph_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.SwitchMd"].PropertyChanged += Graph_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["vdde"].PropertyChanged += Analog_out_vdde_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["analog_out_output_clipping_limit_max"].PropertyChanged += AnalogOutOutputClippingLimitMax_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["analog_out_output_clipping_limit_min"].PropertyChanged += AnalogOutOutputClippingLimitMin_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["analog_out_reading_high"].PropertyChanged += ChartDataAnalog_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["analog_out_reading_low"].PropertyChanged += ChartDataAnalog_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["analog_out_set_dac_min"].PropertyChanged += ChartDataAnalog_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["analog_out_set_dac_max"].PropertyChanged += ChartDataAnalog_PropertyChanged;

            // The chart getters add three values per row, so these columns must exist before
            // ChartData or ChartDataAnalog is first read.
            _dataSourceAnalog.Columns.AddRange(new[]
            {
                new DataColumn("reading", typeof(string)),
                new DataColumn("point", typeof(double)),
                new DataColumn("value", typeof(double)),
            });

            _dataSource.Columns.AddRange(new[]
            {
                new DataColumn("output", typeof(string)),
                new DataColumn("step", typeof(double)),
                new DataColumn("value", typeof(double)),
            });

            // Subscribing last means Handle only runs once the rest of the setup is done.
            _eventAggregator.Subscribe(this);
        }

        protected override void OnClose()
        {
            // Each removal must pair with an addition in OnInitialActivate; otherwise the field
            // map keeps a reference to this view model through the remaining handler.
            try
            {
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.OutMd"].PropertyChanged -= OutMd_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.OutMd"].PropertyChanged -= ImageSource_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.OwiWinMd"].PropertyChanged -= ImageSource_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.AovTimeSel"].PropertyChanged -= ImageSource_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["analog_out_dr_md"].PropertyChanged -= ImageSource_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.AnaMd"].PropertyChanged -= ModeOutVM_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["switch_out_threshold0"].PropertyChanged -= Graph_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["switch_out_threshold1"].PropertyChanged -= Graph_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["switch_out_hysteresis"].PropertyChanged -= Graph_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["switch_out_level0"].PropertyChanged -= Graph_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["switch_out_level1"].PropertyChanged -= Graph_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0024.SwitchDly0Sel"].PropertyChanged -= Graph_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0024.SwitchDly1Sel"].PropertyChanged -= Graph_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0028.SwitchMd"].PropertyChanged -= Graph_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["vdde"].PropertyChanged -= Analog_out_vdde_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["analog_out_output_clipping_limit_max"].PropertyChanged -= AnalogOutOutputClippingLimitMax_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["analog_out_output_clipping_limit_min"].PropertyChanged -= AnalogOutOutputClippingLimitMin_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["analog_out_reading_high"].PropertyChanged -= ChartDataAnalog_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["analog_out_reading_low"].PropertyChanged -= ChartDataAnalog_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["analog_out_set_dac_min"].PropertyChanged -= ChartDataAnalog_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["analog_out_set_dac_max"].PropertyChanged -= ChartDataAnalog_PropertyChanged;
            }
            catch (KeyNotFoundException)
            {
                /* Trying to list devices on a bootloader, fields are not loaded yet. */
            }

            // Runs even when the field removals threw KeyNotFoundException, because that exception
            // is caught above.
            _eventAggregator.Unsubscribe(this);
            base.OnClose();
        }

        /// <summary>
        /// The pairs may be passed in either order; each one is normalised to its min and max
        /// first.
        /// </summary>
        private static bool IsRangesOverlap(double first1, double first2, double second1, double second2)
        {
            var minFirst = first1 < first2 ? first1 : first2;
            var maxFirst = first1 < first2 ? first2 : first1;
            var minSecond = second1 < second2 ? second1 : second2;
            var maxSecond = second1 < second2 ? second2 : second1;

            // Strict comparisons mean ranges that only touch do not overlap. For example, 20..30
            // and 30..40 give 30 > 30, which is false.
            return maxFirst > minSecond && minFirst < maxSecond;
        }

        private void OutMd_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // OutMd feeds IsAnalogOut. ImageSource_PropertyChanged handles the picture for the
            // same field.
            NotifyOfPropertyChange(nameof(IsAnalogOut));
        }

        private void ImageSource_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Attached to all four fields that ImageSource reads.
            NotifyOfPropertyChange(nameof(ImageSource));
        }

        private void ChartDataAnalog_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Raised for any of the four fields that make up the two analog points.
            NotifyOfPropertyChange(nameof(ChartDataAnalog));
        }

        private void AnalogOutOutputClippingLimitMax_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the max limit depends on this field. A vdde change is handled by
            // Analog_out_vdde_PropertyChanged.
            NotifyOfPropertyChange(nameof(MaxOutputClippingLimitVolts));
        }

        private void AnalogOutOutputClippingLimitMin_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(nameof(MinOutputClippingLimitVolts));
        }

        private void ModeOutVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // AnaMd feeds all three mode flags, so a change raises each of them.
            NotifyOfPropertyChange(nameof(IsAnalogOut));
            NotifyOfPropertyChange(nameof(IsSwitchOut));
            NotifyOfPropertyChange(nameof(IsAnalogOutHidden));
        }

        private void Graph_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Raises every derived chart value, since any one input can move several corners.
            // ChartData is raised last, and its getter recomputes from the current fields when the
            // binding reads it.
            NotifyOfPropertyChange(nameof(IsWindowMode));
            NotifyOfPropertyChange(nameof(ThresholdHysteresis0));
            NotifyOfPropertyChange(nameof(ThresholdHysteresis1));
            NotifyOfPropertyChange(nameof(OutFirstOnFront));
            NotifyOfPropertyChange(nameof(OutFirstOffFront));
            NotifyOfPropertyChange(nameof(OutSecondOnFront));
            NotifyOfPropertyChange(nameof(OutSecondOffFront));
            NotifyOfPropertyChange(nameof(IsSwitch0Exists));
            NotifyOfPropertyChange(nameof(IsSwitch1Exists));
            NotifyOfPropertyChange(nameof(IsWindowModeAndIsSwitch1Exists));
            NotifyOfPropertyChange(nameof(ChartData));
        }

        private void Analog_out_vdde_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // vdde scales both clipping limits, so both voltages are raised.
            NotifyOfPropertyChange(nameof(MaxOutputClippingLimitVolts));
            NotifyOfPropertyChange(nameof(MinOutputClippingLimitVolts));
        }
    }
}
