/*
 * Runs a calibration workflow for a connected device's analog front end and shows its results.
 * Measure, Calculate, RunXSOCSweep and CalculateDigitalZoom call Raa2s425xProduct and then copy
 * values between entries of the shared DataFieldMap. Three snapshots (_adjusted,
 * _bestFitCalculated, _currentDataFields) map field keys to option display texts.
 * ParametersDictionary builds them and WriteShadowInternal writes them back into the fields, and
 * to the device when the user agrees. Activation hooks change handlers and the aggregator,
 * deactivation refreshes _adjusted and drops the best fit set, and close unhooks everything.
 * RunXSOCSweep is only enabled after Calculate or CalculateDigitalZoom has produced a best fit
 * set.
 */
using Python.Runtime;
using ElmerexNET.Core.Events;
using RICBox.Core;
using RICBox.Core.Events;
using RICBox.Core.ViewModels;
using Stylet;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    /// <summary>
    /// Handles ConnectionChanged only to refresh the three Can* guards, because every guard reads
    /// IsConnected and IsInCommandMode.
    /// </summary>
    public class AnalogFrontEndViewModel : Screen, IHandleEvent<ConnectionChanged>
    {
        internal IWindowManager _windowManager;
        /// <summary>
        /// Best fit set. Calculate and CalculateDigitalZoom fill it, and the user's sweep pick
        /// updates its XSOC entry. OnDeactivate sets it to null. While it is null, CanRunXSOCSweep
        /// is false and a "BestFit" write fails.
        /// </summary>
        internal Dictionary<string, string>? _bestFitCalculated;

        /// <summary>
        /// Used to subscribe in OnInitialActivate and to unsubscribe in OnClose.
        /// </summary>
        private readonly IEventAgg _eventAggregator;
        /// <summary>
        /// Snapshot taken at first activation and again on every deactivation. WriteShadowInternal
        /// also falls back to it for any set name it does not recognise.
        /// </summary>
        private Dictionary<string, string>? _adjusted;
        /// <summary>
        /// Snapshot taken just before the AnalogFrontEnd calibration, so Calculate can put the
        /// pre-calibration values back into the fields afterwards.
        /// </summary>
        private Dictionary<string, string>? _currentDataFields;

        /// <summary>
        /// Measure and Calculate refuse to run when the three resolution parts sum to this or more:
        /// 8+4+3=15 passes, while 8+4+4=16 is refused.
        /// </summary>
        const int MAXCONFIGADCRESOLUTION = 16;

        /// <summary>
        /// Selection flags, one per sweep step, bound to the view; the first starts as true. After
        /// activation, each change runs ObservableBool_PropertyChanged, which reads the first flag
        /// that is true.
        /// </summary>
        private readonly List<ObservableBool> _runXsocAdjStrtSelSelected = new()
        {
            new(true),
            new(),
            new(),
            new(),
            new(),
            new(),
            new(),
            new(),
            new()
        };
        /// <summary>
        /// Step labels. UpdateRunXsocAdjStrtSelLabel replaces these placeholders with numbers, and
        /// SetDefaultRunXsocAdjStrtSelSelected and ObservableBool_PropertyChanged match them by
        /// text against the Display of the XSOC value field's options.
        /// </summary>
        private readonly List<string> _runXsocAdjStrtSelLabel = new()
        {
            "Start",
            "Start + 1",
            "Start + 2",
            "Start + 3",
            "Start + 4",
            "Start + 5",
            "Start + 6",
            "Start + 7"
        };

        /// <summary>
        /// Picks the format ConvertToShow uses for the sweep results: a percentage when true, the
        /// raw integer when false.
        /// </summary>
        private bool _isPercent = true;

        /// <summary>
        /// Stores the collaborators only. Field handlers and the aggregator subscription are
        /// attached later, in OnInitialActivate.
        /// </summary>
        public AnalogFrontEndViewModel(
            IEventAgg eventAggregator,
            IRaa2s425xViewModel raa2s425x,
            IWindowManager windowManager)
        : base()
        {
            DisplayName = "Analog Front End";
            _eventAggregator = eventAggregator;
            Raa2s425xViewModel = raa2s425x;
            _windowManager = windowManager;
        }

        /// <summary>
        /// The parameter's text names the field that receives the measured result. A
        /// PythonException is passed to HandleLostCommunication, and other exceptions reach the
        /// caller.
        /// </summary>
        public async Task Measure(object parameter)
        {
            if (GetADCResolution() < MAXCONFIGADCRESOLUTION)
            {
                try
                {
                    using (new LoadingViewModel("Measurement cycle started...", _windowManager))
                    {
                        // The averaging option is read from its field. A null value converts to 0
                        // through Convert.ToInt32.
                        await Raa2s425xViewModel.Raa2s425xProduct.StartMeasurementCycle(Convert.ToInt32(Raa2s425xViewModel.DataFieldMap["calibration_average_option"].ValueAsType?.ToString(), System.Globalization.CultureInfo.InvariantCulture));
                    }
                    // Runs after the loading view is disposed, and copies the output field
                    // CondRsltBrs into the field named by the parameter.
                    Raa2s425xViewModel.DataFieldMap[parameter.ToString()].SetAndLock(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx0001.CondRsltBrs"].ValueAsType?.ToString());
                }
                catch (PythonException ex)
                {
                    Raa2s425xViewModel.HandleLostCommunication(ex);
                }
            }
            else
            {
                Raa2s425xViewModel.MessageBox.ShowAlert($"Configured ADC resolution must be lower than {MAXCONFIGADCRESOLUTION}", "Calculation Aborted");
            }
        }

        /// <summary>
        /// Snapshots the current settings, runs the calibration, snapshots what it left in the
        /// fields as the best fit set, then restores the earlier values into the fields without
        /// writing the device. After this the view shows the old settings, and the best fit set
        /// waits for RunXSOCSweep or WriteShadow.
        /// </summary>
        public async Task Calculate()
        {
            if (GetADCResolution() < MAXCONFIGADCRESOLUTION)
            {
                try
                {
                    _currentDataFields = ParametersDictionary();

                    using (new LoadingViewModel("Calculating best fit values...", _windowManager))
                    {
                        await Raa2s425xViewModel.Raa2s425xProduct.Calibrate("AnalogFrontEnd");
                    }
                    _bestFitCalculated = ParametersDictionary();
                    // Reading BestFitCalculated again also raises CanRunXSOCSweep, which turns the
                    // sweep on now that a set exists.
                    NotifyOfPropertyChange(nameof(BestFitCalculated));

                    // Puts the pre-calibration values back with isWriteDevice false, so the user
                    // is not asked about writing to the device here.
                    await WriteShadowInternal("Current", false);
                    // Selects the sweep flag whose label matches the restored XSOC value.
                    SetDefaultRunXsocAdjStrtSelSelected();

                    Raa2s425xViewModel.SendStatusBarMessage("Best fit values calculated");
                }
                catch (Exception ex)
                {
                    // ToString covers the full exception text, including inner exceptions, so a
                    // message raised deeper in the calibration can still be found.
                    const string searchString = "Maximum allowed ADC resolution";
                    string allException = ex.ToString();

                    if (allException.Contains(searchString))
                    {
                        // Shows the text from the marker up to the first CRLF after it, dropping
                        // anything before the marker and all later lines.
                        Raa2s425xViewModel.MessageBox.ShowAlert(allException.Remove(0, allException.IndexOf(searchString, StringComparison.InvariantCulture)).Split("\r\n")[0], "Harmonization Result");
                        return;
                    }
                    Raa2s425xViewModel.MessageBox.ShowAlert("Best fit values calculation failed", "Harmonization Result");
                }
            }
            else
            {
                Raa2s425xViewModel.MessageBox.ShowAlert($"Configured ADC resolution must be lower than {MAXCONFIGADCRESOLUTION}", "Calculation Aborted");
            }
        }

        /// <summary>
        /// Loads the best fit set into the fields and offers to write them to the device, then runs
        /// the sweep and relabels the step selectors from the configured start. The sweep is
        /// skipped when the best fit set could not be applied.
        /// </summary>
        public async Task RunXSOCSweep()
        {
            try
            {
                // Returns true even when the user declines the device write, so the sweep still
                // runs with only the fields set.
                if (await WriteShadowInternal("BestFit", true))
                {
                    bool adj = false;
                    using (new LoadingViewModel("Adjusting XSOC...", _windowManager))
                    {
                        adj = await Raa2s425xViewModel.Raa2s425xProduct.RunXsocAdj();
                    }

                    if (!adj)
                    {
                        Raa2s425xViewModel.MessageBox.ShowAlert("Automatic assignment of XSOC value did not find an optimal value", "XSOC adjustment");
                    }
                    // Relabels the steps whether or not the sweep found an optimal value.
                    UpdateRunXsocAdjStrtSelLabel();
                }
            }
            catch (PythonException ex)
            {
                Raa2s425xViewModel.HandleLostCommunication(ex);
            }
        }

        /// <summary>
        /// Unlike Calculate, this has no resolution guard and does not keep a pre-calibration
        /// snapshot. The whole post-calibration snapshot becomes the best fit set. The catch-all
        /// shows a single alert for any failure, including communication errors.
        /// </summary>
        public async Task CalculateDigitalZoom()
        {
            try
            {
                using (new LoadingViewModel("Calculating digital zoom...", _windowManager))
                {
                    await Raa2s425xViewModel.Raa2s425xProduct.Calibrate("DigitalZoom");
                }
                _bestFitCalculated = ParametersDictionary();
                NotifyOfPropertyChange(nameof(BestFitCalculated));
                // The signal span field is expected to change after the zoom calibration, so its
                // binding is refreshed.
                NotifyOfPropertyChange(nameof(ExpectedSignalSpan));

                Raa2s425xViewModel.SendStatusBarMessage("Digital zoom calculated");

                if (Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsInCommandMode && _bestFitCalculated is not null)
                {
                    // Accepting leads WriteShadowInternal to ask a second yes/no question before
                    // anything is written to the device.
                    if (Raa2s425xViewModel.ShowQuestion("Do you want to write best fit calculated values to Shadow memory?", "Shadow memory write", QuestionOptions.YesNo))
                    {
                        await WriteShadowInternal("BestFit", true);
                    }
                }
            }
            catch
            {
                Raa2s425xViewModel.MessageBox.ShowAlert("Digital zooming calculation failed", "Digital Zooming Result");
            }
        }

        /// <summary>
        /// The parameter text picks "Adjusted", "BestFit" or "Current". Any other text falls back
        /// to the adjusted set, and the user is always asked before the device write.
        /// </summary>
        public async Task WriteShadow(object parameter)
        {
            await WriteShadowInternal(parameter.ToString()!, true);
        }

        public void Handle(ConnectionChanged e)
        {
            // The event can arrive off the UI thread, so the guard notifications are raised
            // synchronously on it.
            Execute.OnUIThreadSync(() =>
            {
                NotifyOfPropertyChange(nameof(CanMeasure));
                NotifyOfPropertyChange(nameof(CanRunXSOCSweep));
                NotifyOfPropertyChange(nameof(CanWriteShadow));
            });
        }

        /// <summary>
        /// For option fields, the field's value is parsed as an index into Options and that
        /// option's Display text is stored. For example, value 2 stores Options[2].Display. The
        /// XSOC enable and zoom fields keep their raw text. Any failure (missing key, null or
        /// non-numeric value, index out of range) returns null for the whole set, not a partial
        /// one.
        /// </summary>
        internal virtual Dictionary<string, string>? ParametersDictionary()
        {
            try
            {
                return new()
                {
                    { "Shadow.ApplCfg.Rx0004.BrsMeasAdcRngShSel", Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0004.BrsMeasAdcRngShSel"].Options[int.Parse(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0004.BrsMeasAdcRngShSel"].ValueAsType?.ToString()!, CultureInfo.InvariantCulture)].Display},
                    { "Shadow.ApplCfg.Rx0004.BrsMeasAdcMsbRsl", Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0004.BrsMeasAdcMsbRsl"].Options[int.Parse(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0004.BrsMeasAdcMsbRsl"].ValueAsType?.ToString()!, CultureInfo.InvariantCulture)].Display},
                    { "Shadow.ApplCfg.Rx0004.BrsMeasAdcLsbRsl", Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0004.BrsMeasAdcLsbRsl"].Options[int.Parse(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0004.BrsMeasAdcLsbRsl"].ValueAsType?.ToString()!, CultureInfo.InvariantCulture)].Display},
                    { "Shadow.ApplCfg.Rx0004.BrsMeasAdcLsb2Rsl", Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0004.BrsMeasAdcLsb2Rsl"].Options[int.Parse(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0004.BrsMeasAdcLsb2Rsl"].ValueAsType?.ToString()!, CultureInfo.InvariantCulture)].Display},
                    { "Shadow.ApplCfg.Rx0005.BrsMeasPgaXsocEna", Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0005.BrsMeasPgaXsocEna"].ValueAsType?.ToString() },
                    { "Shadow.ApplCfg.Rx0005.BrsMeasPgaXsocVal", Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0005.BrsMeasPgaXsocVal"].Options[int.Parse(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0005.BrsMeasPgaXsocVal"].ValueAsType?.ToString()!, CultureInfo.InvariantCulture)].Display},
                    { "Shadow.ApplCfg.Rx0005.BrsMeasPgaGainSelXsoc", Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0005.BrsMeasPgaGainSelXsoc"].Options[int.Parse(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0005.BrsMeasPgaGainSelXsoc"].ValueAsType?.ToString()!, CultureInfo.InvariantCulture)].Display},
                    { "Shadow.ApplCfg.Rx0005.BrsMeasPgaGainSel", Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0005.BrsMeasPgaGainSel"].Options[int.Parse(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0005.BrsMeasPgaGainSel"].ValueAsType?.ToString()!, CultureInfo.InvariantCulture)].Display},
                    { "Shadow.ApplCfg.Rx000C.BrsMeasZoom", Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx000C.BrsMeasZoom"].ValueAsType?.ToString() }
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a raw integer into either a percentage of 2^15 or the plain integer. In percent
        /// mode, 16384 gives 16384/32768*100 = "50 %" and 1000 gives 3.0517… rounded to "3.05 %".
        /// Null or non-integer text gives "-". The percent number is formatted with the current
        /// culture.
        /// </summary>
        internal virtual string ConvertToShow(string value)
        {
            if (int.TryParse(value, out int result))
            {
                if (_isPercent)
                {
                    return $"{Math.Round(result / Math.Pow(2, 15) * 100, 2, MidpointRounding.AwayFromZero)} %";
                }
                return $"{result.ToString(CultureInfo.InvariantCulture)}";
            }

            return "-";
        }

        /// <summary>
        /// Sets every field in the chosen set and, when isWriteDevice is true and the user agrees,
        /// writes the device. It returns true once all fields are set, whatever the answer. Any
        /// failure shows one alert and returns false.
        /// </summary>
        internal virtual async Task<bool> WriteShadowInternal(string memorySet, bool isWriteDevice)
        {
            //true while if condition is true and done doing task
            bool wrote = false;
            try
            {
                Dictionary<string, string>? memorySetValues = memorySet switch
                {
                    "Adjusted" => _adjusted,
                    "BestFit" => _bestFitCalculated,
                    "Current" => _currentDataFields,
                    _ => _adjusted
                };

                if (memorySetValues is null)
                {
                    // A missing set goes through the same alert and false result as any other
                    // failure.
                    throw new Exception();
                }

                foreach (KeyValuePair<string, string> item in memorySetValues)
                {
                    IDataFieldLiveVM dataField = Raa2s425xViewModel.DataFieldMap[item.Key];
                    if (dataField.HasOptions)
                    {
                        // The stored Display text is mapped back to its option Value. If no option
                        // matches, FirstOrDefault yields null and the access throws. Fields set
                        // earlier in the loop keep their new values.
                        dataField.SetAndLock(
                            dataField.Options.FirstOrDefault(e => e.Display == item.Value)!.Value
                        );
                        continue;
                    }
                    dataField.SetAndLock(item.Value);
                }

                // Tells bindings that read through Raa2s425xViewModel to read the changed field
                // values again.
                NotifyOfPropertyChange(nameof(Raa2s425xViewModel));

                if (isWriteDevice)
                {
                    if (Raa2s425xViewModel.ShowQuestion("Do you want to overwrite device Shadow memory content?", "Shadow memory write", QuestionOptions.YesNo))
                    {
                        // The two device writes run in this order inside one loading view, and
                        // only after every field has been set.
                        using (new LoadingViewModel("Writing Shadow...", _windowManager))
                        {
                            await Raa2s425xViewModel.InternalWriteShadow(4, 2);
                            await Raa2s425xViewModel.InternalWriteShadow(12, 1);
                        }
                    }
                }

                wrote = true;
            }
            catch
            {
                Raa2s425xViewModel.MessageBox.ShowAlert("Shadow write failed", "Information");
                wrote = false;
            }
            return wrote;
        }

        /// <summary>
        /// Runs once, on first activation. It hooks one change handler per watched field, takes the
        /// first adjusted snapshot, hooks the flag handlers and subscribes to the aggregator. A
        /// missing key here throws, while OnClose ignores it.
        /// </summary>
        protected override void OnInitialActivate()
        {
            base.OnInitialActivate();
            Raa2s425xViewModel.DataFieldMap["runXsocAdjCnt"].PropertyChanged += RunXsocAdjCnt_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0005.BrsMeasPgaXsocEna"].PropertyChanged += XsocEna_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results0"].PropertyChanged += RunXsocAdjResultsN0_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results1"].PropertyChanged += RunXsocAdjResultsN1_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results2"].PropertyChanged += RunXsocAdjResultsN2_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results3"].PropertyChanged += RunXsocAdjResultsN3_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results4"].PropertyChanged += RunXsocAdjResultsN4_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results5"].PropertyChanged += RunXsocAdjResultsN5_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results6"].PropertyChanged += RunXsocAdjResultsN6_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results7"].PropertyChanged += RunXsocAdjResultsN7_PropertyChanged;

            // Stays null when any field cannot be read, and an "Adjusted" write then fails until
            // OnDeactivate takes a usable snapshot.
            _adjusted = ParametersDictionary();
            foreach (ObservableBool data in _runXsocAdjStrtSelSelected)
            {
                data.PropertyChanged += ObservableBool_PropertyChanged;
            }

            _eventAggregator.Subscribe(this);
        }

        protected override void OnDeactivate()
        {
            try
            {
                // Keeps the previous snapshot when the fields cannot be read now.
                _adjusted = ParametersDictionary() ?? _adjusted;
            }
            catch (KeyNotFoundException)
            {
            }
            // Dropping the set means that, after coming back, a Calculate or CalculateDigitalZoom
            // is needed before a sweep or a "BestFit" write.
            _bestFitCalculated = null;
            base.OnDeactivate();
        }

        protected override void OnClose()
        {
            try
            {
                // A KeyNotFoundException on any line skips the rest of this block. The flag
                // handlers and the aggregator below are still released.
                Raa2s425xViewModel.DataFieldMap["runXsocAdjCnt"].PropertyChanged -= RunXsocAdjCnt_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0005.BrsMeasPgaXsocEna"].PropertyChanged -= XsocEna_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results0"].PropertyChanged -= RunXsocAdjResultsN0_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results1"].PropertyChanged -= RunXsocAdjResultsN1_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results2"].PropertyChanged -= RunXsocAdjResultsN2_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results3"].PropertyChanged -= RunXsocAdjResultsN3_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results4"].PropertyChanged -= RunXsocAdjResultsN4_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results5"].PropertyChanged -= RunXsocAdjResultsN5_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results6"].PropertyChanged -= RunXsocAdjResultsN6_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results7"].PropertyChanged -= RunXsocAdjResultsN7_PropertyChanged;
            }
            catch (KeyNotFoundException)
            {
            }

            foreach (ObservableBool data in _runXsocAdjStrtSelSelected)
            {
                data.PropertyChanged -= ObservableBool_PropertyChanged;
            }

            _eventAggregator.Unsubscribe(this);
            base.OnClose();
        }

        /// <summary>
        /// The visibility getter also resyncs the selection flags, so a change of the count
        /// refreshes both.
        /// </summary>
        private void RunXsocAdjCnt_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(nameof(RunXsocAdjStrtSelVisibility));
        }

        /// <summary>
        /// Both IsXsocEnabled and IsXsocDisabled depend on the same field.
        /// </summary>
        private void XsocEna_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(nameof(IsXsocEnabled));
            NotifyOfPropertyChange(nameof(IsXsocDisabled));
        }

        /// <summary>
        /// Each results field has its own handler, which refreshes only the matching formatted
        /// text.
        /// </summary>
        private void RunXsocAdjResultsN0_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(nameof(Txt_run_xsoc_adj_results0));
        }

        private void RunXsocAdjResultsN1_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(nameof(Txt_run_xsoc_adj_results1));
        }
        private void RunXsocAdjResultsN2_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(nameof(Txt_run_xsoc_adj_results2));
        }

        private void RunXsocAdjResultsN3_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(nameof(Txt_run_xsoc_adj_results3));
        }

        private void RunXsocAdjResultsN4_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(nameof(Txt_run_xsoc_adj_results4));
        }

        private void RunXsocAdjResultsN5_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(nameof(Txt_run_xsoc_adj_results5));
        }

        private void RunXsocAdjResultsN6_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(nameof(Txt_run_xsoc_adj_results6));
        }

        private void RunXsocAdjResultsN7_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(nameof(Txt_run_xsoc_adj_results7));
        }

        /// <summary>
        /// Parses the Display text of the start field's selected option as a number and labels the
        /// steps start, start+1 and so on. Steps above 63 get an empty label. For example, start 60
        /// gives "60","61","62","63" and four empty labels. It then reselects the flag that matches
        /// the current XSOC value.
        /// </summary>
        private void UpdateRunXsocAdjStrtSelLabel()
        {
            IDataFieldLiveVM xsoc_field = Raa2s425xViewModel.DataFieldMap["runXsocAdjStrtSel"];

            int startIndex = int.Parse(xsoc_field.Options[int.Parse(xsoc_field.ValueAsType?.ToString()!, CultureInfo.InvariantCulture)].Display.ToString(), CultureInfo.InvariantCulture);
            for (int i = 0; i < _runXsocAdjStrtSelLabel.Count; i++)
            {
                _runXsocAdjStrtSelLabel[i] = (startIndex + i <= 63) ? $"{startIndex + i}" : string.Empty;
            }
            SetDefaultRunXsocAdjStrtSelSelected();
            NotifyOfPropertyChange(nameof(RunXsocAdjStrtSelLabel));
        }

        /// <summary>
        /// Finds the option whose Value text equals the current XSOC value, then looks up that
        /// option's Display among the labels. Only the flag at that index becomes true. If the
        /// Display text has no matching label, the index is -1 and every flag becomes false. For
        /// example, with labels "60".."63" and Display "62", flag 2 is set.
        /// </summary>
        private void SetDefaultRunXsocAdjStrtSelSelected()
        {
            IDataFieldLiveVM xsoc_field = Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0005.BrsMeasPgaXsocVal"];
            int xsoc_index = _runXsocAdjStrtSelLabel.IndexOf(xsoc_field.Options.FirstOrDefault(e => e.Value.ToString() == xsoc_field.ValueAsType?.ToString())!.Display);
            for (int i = 0; i < _runXsocAdjStrtSelSelected.Count; i++)
            {
                // EnableEvent is turned off around each assignment and back on after it, so these
                // changes are made with it off.
                _runXsocAdjStrtSelSelected[i].EnableEvent = false;
                _runXsocAdjStrtSelSelected[i].Value = (i == xsoc_index);
                _runXsocAdjStrtSelSelected[i].EnableEvent = true;
            }
            NotifyOfPropertyChange(nameof(RunXsocAdjStrtSelSelected));
        }

        /// <summary>
        /// Turns the user's pick into a field value. The first true flag picks a label, and the
        /// option with that Display supplies the value for the XSOC field. For example, flag 3 with
        /// label "45" selects the option displayed as "45". An empty label fails to parse, so the
        /// field is left unchanged.
        /// </summary>
        private void ObservableBool_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            var xsoc_field = Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0005.BrsMeasPgaXsocVal"];

            var value_to_set = _runXsocAdjStrtSelLabel[_runXsocAdjStrtSelSelected.FindIndex(n => n.Value == true)];
            if (double.TryParse(value_to_set, out double expected_value) &&
                double.TryParse(xsoc_field.Options.FirstOrDefault(e => e.Display == value_to_set)!.Value.ToString(), out double actual_value))
            {
                xsoc_field.SetAndLock(actual_value);
                // The chosen step also replaces the XSOC entry in the best fit set, so a later
                // "BestFit" write keeps the user's pick. Without a best fit set (no Calculate or
                // CalculateDigitalZoom since the view was last left) only the field is set.
                _bestFitCalculated?[xsoc_field.CanonicalName] = value_to_set;
                NotifyOfPropertyChange(nameof(BestFitCalculated));
            }

            // Copies the sweep result at the picked index into selected_run_xsoc_adj_results, but
            // only when it parses as an integer.
            string? value_to_show = Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results" + _runXsocAdjStrtSelSelected.FindIndex(n => n.Value == true).ToString(CultureInfo.InvariantCulture)].ValueAsType?.ToString();
            if (int.TryParse(value_to_show, out int respond_value))
            {
                Raa2s425xViewModel.DataFieldMap["selected_run_xsoc_adj_results"].SetAndLock(value_to_show);
            }
        }

        /// <summary>
        /// Adds up the three resolution parts as whole numbers. Callers run this outside their try
        /// blocks, so a null snapshot or non-numeric text throws straight out of Measure or
        /// Calculate.
        /// </summary>
        private int GetADCResolution()
        {
            var currentSet = ParametersDictionary();
            return
                int.Parse(currentSet!["Shadow.ApplCfg.Rx0004.BrsMeasAdcMsbRsl"], CultureInfo.InvariantCulture)
                + int.Parse(currentSet!["Shadow.ApplCfg.Rx0004.BrsMeasAdcLsbRsl"], CultureInfo.InvariantCulture)
                + int.Parse(currentSet!["Shadow.ApplCfg.Rx0004.BrsMeasAdcLsb2Rsl"], CultureInfo.InvariantCulture);
        }

        public static IEnumerable<double> XsocAdjPgaGainSel => AnalogFrontEndFields.runXsocAdjPgaGainSel;

        public IRaa2s425xViewModel Raa2s425xViewModel { get; }

        /// <summary>
        /// Stylet uses these Can* properties as guards for the actions with the same names. The
        /// sweep also needs a best fit set.
        /// </summary>
        public bool CanMeasure => Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsInCommandMode;

        public bool CanRunXSOCSweep => Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsInCommandMode && _bestFitCalculated is not null;

        public bool CanWriteShadow => Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsInCommandMode;

        /// <summary>
        /// Flag i is visible when i is at most the count field. For example, a count of 3 shows the
        /// first four steps. Reading the getter also resyncs the selection flags. If the count
        /// cannot be parsed, all eight stay true and errors from the resync are swallowed.
        /// </summary>
        public List<bool> RunXsocAdjStrtSelVisibility
        {
            get
            {
                List<bool> rtn = Enumerable.Repeat(true, 8).ToList();
                try
                {
                    for (int i = 0; i < rtn.Count; i++)
                    {
                        rtn[i] = i <= int.Parse(Raa2s425xViewModel.DataFieldMap["runXsocAdjCnt"].ValueAsType?.ToString()!, CultureInfo.InvariantCulture);
                    }
                    SetDefaultRunXsocAdjStrtSelSelected();
                }
                catch
                {
                }
                return rtn;
            }
        }

        public List<ObservableBool> RunXsocAdjStrtSelSelected => _runXsocAdjStrtSelSelected;

        public List<string> RunXsocAdjStrtSelLabel => _runXsocAdjStrtSelLabel;

        public Dictionary<string, string>? Adjusted => _adjusted;

        /// <summary>
        /// Every read also raises CanRunXSOCSweep, so a notification for this property also
        /// refreshes the sweep guard.
        /// </summary>
        public Dictionary<string, string>? BestFitCalculated
        {
            get
            {
                NotifyOfPropertyChange(nameof(CanRunXSOCSweep));
                return _bestFitCalculated;
            }
        }

        public bool IsPercent
        {
            get => _isPercent;
            // Switching the display format refreshes all eight formatted results, since each one
            // depends on _isPercent.
            set
            {
                SetAndNotify(ref _isPercent, value);
                NotifyOfPropertyChange(nameof(Txt_run_xsoc_adj_results0));
                NotifyOfPropertyChange(nameof(Txt_run_xsoc_adj_results1));
                NotifyOfPropertyChange(nameof(Txt_run_xsoc_adj_results2));
                NotifyOfPropertyChange(nameof(Txt_run_xsoc_adj_results3));
                NotifyOfPropertyChange(nameof(Txt_run_xsoc_adj_results4));
                NotifyOfPropertyChange(nameof(Txt_run_xsoc_adj_results5));
                NotifyOfPropertyChange(nameof(Txt_run_xsoc_adj_results6));
                NotifyOfPropertyChange(nameof(Txt_run_xsoc_adj_results7));
            }
        }

        /// <summary>
        /// Formats result field 0 through ConvertToShow. A null value shows "-". The other seven
        /// properties do the same for their own fields.
        /// </summary>
        public string Txt_run_xsoc_adj_results0 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results0"].ValueAsType?.ToString()!);

        public string Txt_run_xsoc_adj_results1 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results1"].ValueAsType?.ToString()!);

        public string Txt_run_xsoc_adj_results2 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results2"].ValueAsType?.ToString()!);

        public string Txt_run_xsoc_adj_results3 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results3"].ValueAsType?.ToString()!);

        public string Txt_run_xsoc_adj_results4 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results4"].ValueAsType?.ToString()!);

        public string Txt_run_xsoc_adj_results5 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results5"].ValueAsType?.ToString()!);

        public string Txt_run_xsoc_adj_results6 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results6"].ValueAsType?.ToString()!);

        public string Txt_run_xsoc_adj_results7 => ConvertToShow(Raa2s425xViewModel.DataFieldMap["run_xsoc_adj_results7"].ValueAsType?.ToString()!);

        /// <summary>
        /// Raw text of the signal span field. CalculateDigitalZoom raises the change notification
        /// for it.
        /// </summary>
        public string ExpectedSignalSpan => Raa2s425xViewModel.DataFieldMap["signal_span"].ValueAsType?.ToString()!;

        /// <summary>
        /// True only for "1". IsXsocDisabled is true only for "0", so any other value or null makes
        /// both false.
        /// </summary>
        public bool IsXsocEnabled => Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0005.BrsMeasPgaXsocEna"].ValueAsType?.ToString() == "1";

        public bool IsXsocDisabled => Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0005.BrsMeasPgaXsocEna"].ValueAsType?.ToString() == "0";
    }
}
