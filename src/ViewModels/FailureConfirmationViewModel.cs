/*
 * Lets the user set the fail-count selector of each device monitor and shows how two configurable
 * failure counters react to a fault pulse. OnInitialActivate gathers the selector fields into
 * FieldsList and subscribes to the four parameter fields of each counter and to the shared
 * fault-duration field. OnClose removes those same handlers. Any change to these fields raises
 * notifications, and the view then re-reads ChartData1 or ChartData2, whose getters resolve the
 * current option values and pass them to CalculateGraph. CalculateGraph simulates the counter
 * sample by sample and returns a fresh DataTable holding three step-drawn series.
 */
using Microsoft.Win32;
using RICBox.Core;
using RICBox.Core.ViewModels;
using Stylet;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    public class FailureConfirmationViewModel:Screen
    {
        /// <summary>
        /// Fault length in samples that ChartData1 and ChartData2 use when the fault-duration field
        /// holds no integer.
        /// </summary>
        private const int DEFAULTFAULTDURATION = 10;
        /// <summary>
        /// Pass count at which CalculateGraph gives up on a counter that cannot drain.
        /// </summary>
        private const int DEFAULTDURATION = 110;
        /// <summary>
        /// OnInitialActivate replaces this list as a whole and then raises the change itself,
        /// because this auto-property's setter does not notify.
        /// </summary>
        public List<IDataFieldLiveVM> FieldsList { get; set; } = new();
        /// <summary>
        /// Only stores the device view model; DataFieldMap is first read in OnInitialActivate.
        /// </summary>
        public FailureConfirmationViewModel(IRaa2s425xViewModel raa2s425x)
        {
            DisplayName = "Failure Confirmation";
            Raa2s425xViewModel = raa2s425x;            
        }
        /// <summary>
        /// Modify all the selection boxes to the selected parameter.
        /// </summary>
        /// <param name="parameter"></param>
        public void ModifyAll(object parameter)
        {
            // A null parameter throws from ToString, and a parameter whose text is not an integer
            // leaves every field unchanged.
            if (int.TryParse(parameter.ToString(), out int toSetValue))
            {
                foreach (var mappedVar in FieldsList)
                    try
                    {
                        // A KeyNotFoundException from one field is swallowed, so the remaining
                        // fields are still set and locked.
                        mappedVar.SetAndLock(toSetValue);
                    }
                    catch (System.Collections.Generic.KeyNotFoundException)
                    {

                    }
            }
        }
        protected override void OnInitialActivate()
        {
            base.OnInitialActivate();
            // These eleven selectors are listed for every part number; a missing key throws here
            // and the list is not built.
            FieldsList = new() {
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002E.CompFailcntSel"],
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002E.PtatRngFailcntSel"],
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002E.ChippFailcntSel"],
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002E.Brsc2FailcntSel"],
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002E.TRngFailcntSel"],
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002E.CsatFailcntSel"],
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002E.BrscFailcntSel"],
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002E.TRawRngFailcntSel"],
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002E.AdcRngShFailcntSel"],
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002E.BrsRngFailcntSel"],
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002E.BrsRawRngFailcntSel"],

            };
            // The RAA2S4253 has five extra fields; each Insert index counts the items already
            // inserted before it, so they must run in ascending order.
            if (Raa2s425xViewModel.PartNumber == Part.RAA2S4253)
            {
                // Traced through, the final sixteen-entry list has VddaRng at 1, AfeBist at 10,
                // VdddRng at 12, BrscmRng at 13 and VtbRng at 15. The last Insert appends, because
                // the list holds exactly fifteen entries by then.
                FieldsList.Insert(1, Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002E.VddaRngFailcntSel"]);
                FieldsList.Insert(10, Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002E.AfeBistFailcntSel"]);
                FieldsList.Insert(12, Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002E.VdddRngFailcntSel"]);
                FieldsList.Insert(13, Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002E.BrscmRngFailcntSel"]);
                FieldsList.Insert(15, Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002E.VtbRngFailcntSel"]);

            }
            
            // FieldsList now refers to a new object and its setter raised nothing, so the view is
            // told here.
            NotifyOfPropertyChange("FieldsList");
            // Counter 1 parameters go to Graph1_PropertyChanged and counter 2 parameters to
            // Graph2_PropertyChanged. The fault duration feeds both charts, so it gets both
            // handlers, and OnClose must remove exactly this set.
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt1Dec"].PropertyChanged += Graph1_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt1Inc"].PropertyChanged += Graph1_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt1Max"].PropertyChanged += Graph1_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt1Thld"].PropertyChanged += Graph1_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt2Dec"].PropertyChanged += Graph2_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt2Inc"].PropertyChanged += Graph2_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt2Max"].PropertyChanged += Graph2_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt2Thld"].PropertyChanged += Graph2_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["failure_confirmation_fault_duration"].PropertyChanged += Graph1_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["failure_confirmation_fault_duration"].PropertyChanged += Graph2_PropertyChanged;


        }
        protected override void OnClose()
        {
            // If a key is missing, the removals stop at that point, but base.OnClose still runs.
            try
            {
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt1Dec"].PropertyChanged -= Graph1_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt1Inc"].PropertyChanged -= Graph1_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt1Max"].PropertyChanged -= Graph1_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt1Thld"].PropertyChanged -= Graph1_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt2Dec"].PropertyChanged -= Graph2_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt2Inc"].PropertyChanged -= Graph2_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt2Max"].PropertyChanged -= Graph2_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt2Thld"].PropertyChanged -= Graph2_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["failure_confirmation_fault_duration"].PropertyChanged -= Graph1_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["failure_confirmation_fault_duration"].PropertyChanged -= Graph2_PropertyChanged;
            }
            catch (KeyNotFoundException)
            {

            }
            
            base.OnClose();
        }
        /// <summary>
        /// Device view model that supplies DataFieldMap and PartNumber; every getter here reads
        /// live values through it.
        /// </summary>
        public IRaa2s425xViewModel Raa2s425xViewModel { get; }

        public DataTable ChartData1
        {
            get
            {
                int faultDuration;
                // A null value or non-integer text falls back to DEFAULTFAULTDURATION.
                faultDuration = int.TryParse(Raa2s425xViewModel.DataFieldMap["failure_confirmation_fault_duration"].ValueAsType?.ToString(), out faultDuration) ? faultDuration : DEFAULTFAULTDURATION;

                // Every read rebuilds the table from the current field values, so the chart
                // refreshes whenever Graph1_PropertyChanged announces ChartData1.
                return CalculateGraph(FailureCounterDecrement1, FailureCounterIncrement1, FailureCounterMaximum1, FailureCounterThreshold1, faultDuration);
            }
        }
        public double FailureCounterThreshold1
        {
            get
            {
                var option = Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt1Thld"];
                // The field's value is an option index. Parsed as an integer, it selects an entry
                // of Options, and that entry's Display text, parsed by FixDoubleNumberFormat, is
                // the threshold. A null value makes int.Parse throw.
                return FixDoubleNumberFormat(option.Options[int.Parse(option.ValueAsType?.ToString(), CultureInfo.InvariantCulture)].Display.ToString());
            }
        }

        public int FailureCounterIncrement1
        {
            get
            {
                var option = Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt1Inc"];
                // Increment and maximum are parsed as invariant integers, so their Display text
                // must be a whole number, unlike threshold and decrement, which may be fractional.
                return int.Parse(option.Options[int.Parse(option.ValueAsType?.ToString(), CultureInfo.InvariantCulture)].Display.ToString(), CultureInfo.InvariantCulture);
            }
        }
        public double FailureCounterDecrement1
        {
            get
            {
                var option = Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt1Dec"];
                return FixDoubleNumberFormat(option.Options[int.Parse(option.ValueAsType?.ToString(), CultureInfo.InvariantCulture)].Display.ToString());
            }
        }
        public int FailureCounterMaximum1
        {
            get
            {
                var option = Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt1Max"];
                return int.Parse(option.Options[int.Parse(option.ValueAsType?.ToString(), CultureInfo.InvariantCulture)].Display.ToString(), CultureInfo.InvariantCulture);
            }
        }

        public double FailureCounterThreshold1Show
        {
            get
            {
                // The threshold is held as a multiple of the increment; for example, a threshold
                // of 2.5 with an increment of 4 shows as 10.
                return FailureCounterThreshold1 * FailureCounterIncrement1;
            }
        }

        public bool IsFailureCounterDecrement1Zero
        {
            get
            {
                // Compares the raw option index, not its Display text, so this is true when the
                // first option is selected.
                return Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt1Dec"].ValueAsType?.ToString() == "0";
            }
        }


        public DataTable ChartData2
        {
            get
            {
                int faultDuration;
                faultDuration = int.TryParse(Raa2s425xViewModel.DataFieldMap["failure_confirmation_fault_duration"].ValueAsType?.ToString(), out faultDuration) ? faultDuration : DEFAULTFAULTDURATION;

                // Same path as ChartData1 but with the counter 2 fields; both charts share the
                // fault duration.
                return CalculateGraph(FailureCounterDecrement2, FailureCounterIncrement2, FailureCounterMaximum2, FailureCounterThreshold2, faultDuration);
            }
        }
        public double FailureCounterThreshold2
        {
            get
            {
                var option = Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt2Thld"];
                return FixDoubleNumberFormat(option.Options[int.Parse(option.ValueAsType?.ToString(), CultureInfo.InvariantCulture)].Display.ToString());
            }
        }

        public int FailureCounterIncrement2
        {
            get
            {
                var option = Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt2Inc"];
                return int.Parse(option.Options[int.Parse(option.ValueAsType?.ToString(), CultureInfo.InvariantCulture)].Display.ToString(), CultureInfo.InvariantCulture);
            }
        }
        public double FailureCounterDecrement2
        {
            get
            {
                var option = Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt2Dec"];
                return FixDoubleNumberFormat(option.Options[int.Parse(option.ValueAsType?.ToString(), CultureInfo.InvariantCulture)].Display.ToString());
            }
        }
        public int FailureCounterMaximum2
        {
            get
            {
                var option = Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt2Max"];
                return int.Parse(option.Options[int.Parse(option.ValueAsType?.ToString(), CultureInfo.InvariantCulture)].Display.ToString(), CultureInfo.InvariantCulture);
            }
        }
        public double FailureCounterThreshold2Show
        {
            get
            {
                // Same scaling as FailureCounterThreshold1Show; CalculateGraph truncates this
                // product to an integer before comparing.
                return FailureCounterThreshold2 * FailureCounterIncrement2;
            }
        }
        public bool IsFailureCounterDecrement2Zero
        {
            get
            {
                return Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002D.Failcnt2Dec"].ValueAsType?.ToString() == "0";
            }
        }

        /// <summary>
        /// The simulated input is one clean sample, then faultDuration fault samples, then clean
        /// samples until the counter is back at zero. Columns are line (series name), measurement
        /// (x position), value (plotted y) and label (the counter value, or the raw 0 or 1 for the
        /// two bit series).
        /// </summary>
        private static DataTable CalculateGraph(double dec, int inc, int max, double thld, int faultDuration)
        {
            var table = new DataTable();
            table.Columns.AddRange(new DataColumn[] {
                new DataColumn("line", typeof(string)),
                new DataColumn("measurement", typeof(double)),
                new DataColumn("value", typeof(double)),
                new DataColumn("label", typeof(double))
            });
            table.Clear();

            //First One is 0
            List<int> variableData = new() { 0 };

            //Injecting Failures to the Variable
            for (int i = 0; i < faultDuration; i++)
                variableData.Add(1);



            // Threshold in counter units, truncated: thld 2.5 with inc 3 gives 7.5, stored as 7.
            int thrshld = (int)(thld * inc);
            var decrement = dec;
            // A decrement below 1 is read as a fraction of the increment and turned into whole
            // counter units, truncated. For example, 0.5 with increment 4 gives 2, while 0.25 with
            // increment 2 gives 0. A decrement of 1 or more is used as it is.
            if (Math.Round(dec, 2, MidpointRounding.AwayFromZero) < 1)
            {
                decrement = (int)(dec * inc);
            }

            //Executing the algorithm for all the variable data
            List<int> faultData = new();
            List<double> arr_nFailcntCalc = new();
            int fail = 0;
            double failureCounter = 0;
            int faultStreak = 0;
            int cleanStreak = 0;
            int state = 0;
            int index = 0;
            double val;
            //Calculate the failure calculator necessary to change the status bit.
            while ((failureCounter != 0) || (index <= 1))
            {

                // With a zero decrement, as set or as truncated above, the counter never drains,
                // so the simulation stops after 110 samples.
                if ((decrement == 0) && (index == DEFAULTDURATION)) break;

                // Compares index with the value of the last sample. From the third pass on (the
                // second when there is no fault sample), a 0 is appended on each pass, which keeps
                // the list longer than index and makes every sample after the pulse a clean one.
                if (index > variableData[^1]) variableData.Add(0);
                val = variableData[index++];

                if ((state == 0) && (val == 1)) state = 1;

                if (state == 1)
                {
                    if ((faultStreak == 0) && (cleanStreak == 0))
                    {
                        if (val == 1)
                            faultStreak = 1;
                        else
                            cleanStreak = 1;
                    }
                    else
                        if (val == 1)
                    {
                        faultStreak++;
                        cleanStreak = 0;

                    }
                    else
                    {
                        cleanStreak++;
                        faultStreak = 0;
                    }
                }

                // Example with faultDuration 3, inc 2, max 5, threshold 4 and decrement 1: the
                // counter runs 0, 2, 4, 5, 4, 3, 2, 1, 0 and the status bit runs 0, 0, 1, 1, 1, 0,
                // 0, 0, 0.
                if (val == 1)
                {
                    failureCounter += inc;
                    if (Math.Round(failureCounter, 2, MidpointRounding.AwayFromZero) > max) failureCounter = max;
                }
                else
                {
                    failureCounter -= decrement;
                    if (Math.Round(failureCounter, 2, MidpointRounding.AwayFromZero) < 0) failureCounter = 0;
                }
                // The bit is 1 whenever the counter is at or above the threshold, so it stays set
                // on the way down until the counter falls below it.
                if (Math.Round(failureCounter, 2, MidpointRounding.AwayFromZero) >= thrshld)
                    fail = 1;
                else
                    fail = 0;

                faultData.Add(fail);
                arr_nFailcntCalc.Add(failureCounter);
            }

            // Each counter value is written at x = i and at x = i + 1 so the chart draws flat
            // steps; the last value gets only its first point. For values 0 and 2, the points are
            // (0,0), (1,0) and (1,2).
            for (int i = 0; i < arr_nFailcntCalc.Count; i++)
            {
                table.Rows.Add("Failure Counter", i, arr_nFailcntCalc[i], arr_nFailcntCalc[i]);
                if (i != arr_nFailcntCalc.Count - 1)
                    table.Rows.Add("Failure Counter", i + 1, arr_nFailcntCalc[i], arr_nFailcntCalc[i]);

            }

            // Vertical span used to size the two bit traces; it is never smaller than the
            // threshold.
            var scale = System.Math.Max(arr_nFailcntCalc.Max() - arr_nFailcntCalc.Min(), thrshld);

            var arr_FaultAppear = new List<double>();
            // For scale 5, round(0.5) is 1, round(1.67) is 2 and round(-0.83) is -1, so a clean
            // sample plots at -1 and a fault sample at 0. The status bit below, which lacks the
            // last term, plots at -2 and -1, placing both traces under the counter.
            foreach (var f in variableData) arr_FaultAppear.Add(f * Math.Round(scale / 10, 0, MidpointRounding.AwayFromZero) - Math.Round(scale / 3, 0, MidpointRounding.AwayFromZero) - Math.Round(-1 * 4 * scale / 24, 0, MidpointRounding.AwayFromZero));
            for (int i = 0; i < faultData.Count; i++)
            {
                // Input samples are shifted left by half a step, so each pulse edge falls between
                // counter steps. Only the first faultData.Count input samples are drawn.
                table.Rows.Add("Fault Appearance", i - .5, arr_FaultAppear[i], variableData[i]);
                if (i != faultData.Count - 1)
                    table.Rows.Add("Fault Appearance", i - .5 + 1, arr_FaultAppear[i], variableData[i]);

            }
            var arr_FaultStatus = new List<double>();
            foreach (var f in faultData) arr_FaultStatus.Add(f * Math.Round(scale / 10, 0, MidpointRounding.AwayFromZero) - Math.Round(scale / 3, 0, MidpointRounding.AwayFromZero));
            for (int i = 0; i < faultData.Count; i++)
            {
                table.Rows.Add("Failure Status Bit", i, arr_FaultStatus[i], faultData[i]);
                if (i != faultData.Count - 1)
                    table.Rows.Add("Failure Status Bit", i + 1, arr_FaultStatus[i], faultData[i]);

            }


            return table;
        }
        private static double FixDoubleNumberFormat(string inputNumber)
        {
            // Every comma or period becomes the current culture's decimal separator before
            // parsing, so "0.5" and "0,5" both read as one half under any culture.
            var decimalSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;

            return double.Parse(inputNumber.Replace(",", decimalSeparator).Replace(".", decimalSeparator), CultureInfo.CurrentCulture);
        }

        private void Graph1_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Runs for any property change on the subscribed fields; ChartData1 recalculates on
            // its next read, while the threshold, increment and decrement properties themselves
            // are not announced.
            NotifyOfPropertyChange("FailureCounterThreshold1Show");
            NotifyOfPropertyChange("FailureCounterMaximum1");
            NotifyOfPropertyChange("IsFailureCounterDecrement1Zero");
            NotifyOfPropertyChange("ChartData1");





        }
        private void Graph2_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("FailureCounterThreshold2Show");
            NotifyOfPropertyChange("FailureCounterMaximum2");
            NotifyOfPropertyChange("IsFailureCounterDecrement2Zero");
            NotifyOfPropertyChange("ChartData2");
        }
    }
}
