/*
 * Drives an application-monitor screen for a RAA2S425x part: it reads output memory, starts and
 * stops the measurement cycle, and applies or calculates the AFE gain check through
 * Raa2s425xProduct. On first activation it builds FailureStatusList from single-bit output-memory
 * fields plus placeholders and FieldsList from named DataFieldMap entries, then subscribes to
 * connection events. The Can* guards read the connection and command-mode state, and Handle
 * re-raises them when a ConnectionChanged event arrives. ModifyAll saves and forces the enable
 * fields, then restores them, so a restore call needs an earlier disable call. Deactivation calls
 * StopCycle when allowed, and closing unsubscribes.
 */
using ElmerexNET.Core.Events;
using RICBox.Core.ViewModels;
using Stylet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    public class ApplicationMonitorViewModel : Screen, IHandleEvent<RICBox.Core.Events.ConnectionChanged>
    {
        internal IWindowManager _windowManager;

        /// <summary>
        /// Formatted with X4, 0x1F becomes "001F", which gives the register part "Rx001F." of the
        /// failure-status field prefix in InitializeCollections.
        /// </summary>
        private const int OUTMEMFAILURESTATUS = 0x1F;
        /// <summary>
        /// Sixteen status numbers, 0 to 15, are expected. The same value is also the fallback
        /// number for an unmapped field, and it lies outside that range.
        /// </summary>
        private const int FAILURESTATUSES = 0x10;

        public IRaa2s425xViewModel Raa2s425xViewModel { get; }
        private readonly IEventAgg _eventAggregator;
        public List<ApplicationMonitorLine> FieldsList { get; set; } = new List<ApplicationMonitorLine>();
        public List<StatusCheck> FailureStatusList { get; set; } = new List<StatusCheck>();

        /// <summary>
        /// Only StartCycle and StopCycle set this flag, and each does so only after its device call
        /// completes without an exception. It is never read back from the device.
        /// </summary>
        private bool _isCycleRunning;

        /// <summary>
        /// Holds the DisCheck values saved by ModifyAll(0) for lines without an EnaCheckField, in
        /// FieldsList order. ModifyAll(1) restores them first-in, first-out, so FieldsList must not
        /// change between the two calls.
        /// </summary>
        internal readonly Queue<bool?> _queueDisCheck = new Queue<bool?>();
        /// <summary>
        /// Maps a field's canonical name to its value string before disabling. Several lines share
        /// one field, such as TMeasEna, and TryAdd keeps the first saved value.
        /// </summary>
        internal readonly Dictionary<string, string?> _dictMeasEnaField = new Dictionary<string, string?>();
        internal readonly Dictionary<string, string?> _dictEnaCheckField = new Dictionary<string, string?>();

        private bool _isDisableAllVisible = true;

        public ApplicationMonitorViewModel(IEventAgg eventAggregator, IRaa2s425xViewModel raa2s425x, IWindowManager windowManager)
        {
            this.DisplayName = "Application Monitors";

            _eventAggregator = eventAggregator;
            Raa2s425xViewModel = raa2s425x;
            _windowManager = windowManager;
        }

        public bool CanReadOutput => Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsInCommandMode;
        public async Task ReadOutput()
        {
            try
            {
                // The loading overlay is disposed when the using block ends, including when the
                // read or overwrite throws.
                using (new LoadingViewModel("Reading OutMem...", _windowManager))
                {
                    await Raa2s425xViewModel.Raa2s425xProduct.ReadMemory(Memory.OutMem);
                    // Blocks the current thread for 80 ms between the read and the virtual-memory
                    // overwrite instead of awaiting.
                    System.Threading.Thread.Sleep(80);
                    await Raa2s425xViewModel.Raa2s425xProduct.OverwriteVirtualMemory(Memory.OutMem);
                }
                // The list instance is unchanged here, so this notification is what makes bound
                // views re-read the status checks.
                NotifyOfPropertyChange(nameof(FailureStatusList));
            }
            catch (Python.Runtime.PythonException ex)
            {
                // Only PythonException is handled, as lost communication. Other exceptions
                // propagate to the caller.
                Raa2s425xViewModel.HandleLostCommunication(ex);
            }
        }

        public bool CanStartCycle => Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsInCommandMode;
        public async Task StartCycle()
        {
            try
            {
                await Raa2s425xViewModel.Raa2s425xProduct.StartCycleShadow();
                _isCycleRunning = true;
                NotifyOfPropertyChange(nameof(IsCycleRunning));
            }
            catch (Python.Runtime.PythonException ex)
            {
                Raa2s425xViewModel.HandleLostCommunication(ex);
            }
        }

        public bool CanStopCycle => Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsInCommandMode;
        public async Task StopCycle()
        {
            try
            {
                await Raa2s425xViewModel.Raa2s425xProduct.StopRun();
                _isCycleRunning = false;
                NotifyOfPropertyChange(nameof(IsCycleRunning));
            }
            catch (Python.Runtime.PythonException ex)
            {
                Raa2s425xViewModel.HandleLostCommunication(ex);
            }
        }

        public bool CanApplyAfeGainCheckSettings => Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsInCommandMode;
        public async Task ApplyAfeGainCheckSettings()
        {
            try
            {
                // A running cycle is stopped before applying. StopCycle catches its own
                // PythonException, so the apply still runs if the stop fails, and _isCycleRunning
                // then stays true.
                if (_isCycleRunning && CanStopCycle)
                {
                    await StopCycle();
                }
                using (new LoadingViewModel("Applying AFE gain check settings...", _windowManager))
                {
                    await Raa2s425xViewModel.Raa2s425xProduct.ApplyAfeGainCheckSetting();
                }
            }
            catch (Python.Runtime.PythonException ex)
            {
                Raa2s425xViewModel.HandleLostCommunication(ex);
            }
        }

        /// <summary>
        /// Has no Can guard and no catch. The status-bar message appears only after Calibrate
        /// completes, and any exception skips it.
        /// </summary>
        public async Task Calculate()
        {
            using (new LoadingViewModel("Calculating AFE gain check...", _windowManager))
            {
                await Raa2s425xViewModel.Raa2s425xProduct.Calibrate(CalibrationType.AFEGainCheck);
            }
            Raa2s425xViewModel.SendStatusBarMessage("Calculation successful");
        }

        public bool Is4253 => Raa2s425xViewModel.PartNumber == Part.RAA2S4253;

        /// <summary>
        /// The parameter is parsed from its ToString(), and a non-integer does nothing. Code 0
        /// saves the current values and forces them, and any other integer restores them. Only code
        /// 1 makes IsDisableAll true.
        /// </summary>
        public void ModifyAll(object parameter)
        {
            if (int.TryParse(parameter.ToString(), out int code))
            {
                _isDisableAllVisible = code == 1;
                NotifyOfPropertyChange(nameof(IsDisableAll));
                if (code == 0)
                {
                    // Only the dictionaries are cleared here. The DisCheck queue relies on each
                    // restore dequeuing exactly what the previous disable enqueued.
                    _dictMeasEnaField.Clear();
                    _dictEnaCheckField.Clear();
                }
                foreach (ApplicationMonitorLine line in FieldsList)
                {
                    #region Meass Enas
                    if (line.MeasEnaField != null)
                    {
                        if (code == 0)
                        {
                            // The value is captured before SetAndLock(0) writes it. For a field
                            // shared by later lines, TryAdd keeps this first value.
                            _dictMeasEnaField.TryAdd(line.MeasEnaField.CanonicalName, line.MeasEnaField.ValueAsType?.ToString());
                            _ = line.MeasEnaField.SetAndLock(code);
                        }
                        else
                        {
                            // The indexer needs an entry saved by an earlier ModifyAll(0). Without
                            // one, the lookup throws KeyNotFoundException.
                            _ = line.MeasEnaField.SetAndLock(_dictMeasEnaField[line.MeasEnaField.CanonicalName]);
                        }
                    }
                    #endregion
                    #region Ena Checks
                    if (line.EnaCheckField != null)
                    {
                        if (code == 0)
                        {
                            _dictEnaCheckField.TryAdd(line.EnaCheckField.CanonicalName, line.EnaCheckField.ValueAsType?.ToString());
                            _ = line.EnaCheckField.SetAndLock(code);
                        }
                        else
                        {
                            _ = line.EnaCheckField.SetAndLock(_dictEnaCheckField[line.EnaCheckField.CanonicalName]);
                        }
                    }
                    else if (code == 0)
                    {
                        // A line with no EnaCheckField has its DisCheck flag saved and forced to
                        // true instead.
                        _queueDisCheck.Enqueue(line.DisCheck);
                        line.DisCheck = true;
                    }
                    else
                    {
                        // Dequeues in the same FieldsList order the values were enqueued, pairing
                        // each line with its own saved flag.
                        line.DisCheck = _queueDisCheck.Dequeue();
                    }
                    #endregion
                }
            }
        }

        public bool IsDisableAll => _isDisableAllVisible;
        public bool IsCycleRunning => _isCycleRunning;
        /// <summary>
        /// Event handlers may run off the UI thread, so the guard notifications are marshalled onto
        /// it synchronously.
        /// </summary>
        public void Handle(RICBox.Core.Events.ConnectionChanged e)
        {
            Execute.OnUIThreadSync(() =>
            {
                NotifyOfPropertyChange(nameof(CanReadOutput));
                NotifyOfPropertyChange(nameof(CanStartCycle));
                NotifyOfPropertyChange(nameof(CanStopCycle));
                NotifyOfPropertyChange(nameof(CanApplyAfeGainCheckSettings));
            });
        }

        /// <summary>
        /// Trace: the candidate numbers start as 0 to 15. Each active, set, single-bit field under
        /// the Rx001F prefix becomes a StatusCheck, and its number is removed. An unmapped name
        /// gets 16, so nothing is removed for it. The numbers left over get placeholder entries.
        /// </summary>
        internal void InitializeCollections()
        {
            //Failure status checker
            List<int> failureStatusChecker = Enumerable.Range(0, FAILURESTATUSES).ToList();
            foreach (IDataFieldLiveVM field in Raa2s425xViewModel.DataFields)
            {
                if (field.IsBitSet && field.IsActive && field.IsSingleBit)
                {
                    // The prefix is the Memory.OutMem name twice, then "Rx001F.", matched with a
                    // culture-invariant comparison.
                    if (field.CanonicalName.StartsWith($"{Memory.OutMem}.{Memory.OutMem}.Rx{OUTMEMFAILURESTATUS:X4}.", StringComparison.InvariantCulture))
                    {
                        StatusCheck status = new(field, OutputMemoryFields.FailureStatusFieldsEnum.GetValueOrDefault(field.CanonicalName, FAILURESTATUSES));
                        FailureStatusList.Add(status);
                        failureStatusChecker.Remove(status.Number);
                    }
                }
            }
            // The remaining numbers are added in ascending order, and each one gets a placeholder
            // StatusCheck built from the number alone.
            Queue<int> remainingFailStatus = new(failureStatusChecker);
            while (remainingFailStatus.Count > 0)
            {
                FailureStatusList.Add(new StatusCheck(remainingFailStatus.Dequeue()));
            }
            // Replaces the list with a new instance sorted by descending number, so a fallback 16
            // entry comes first, then 15 down to 0.
            FailureStatusList = new List<StatusCheck>(FailureStatusList.OrderByDescending(e => e.Number));
        }

        /// <summary>
        /// In Stylet this runs once, on the first activation. The collections are built here rather
        /// than in the constructor, where DataFieldMap is not read.
        /// </summary>
        protected override void OnInitialActivate()
        {
            base.OnInitialActivate();
            InitializeCollections();
            #region Field list
            // Maps the selector text "0" to "3" to 2^11 to 2^14, that is 2048, 4096, 8192 and
            // 16384. A null selector value gives a null key and throws, and any other text throws
            // KeyNotFoundException.
            Dictionary<string, int> GAINRANGE = new()
            {
                { "0", (int)Math.Round(Math.Pow(2, 11), MidpointRounding.AwayFromZero) },
                { "1", (int)Math.Round(Math.Pow(2, 12), MidpointRounding.AwayFromZero) },
                { "2", (int)Math.Round(Math.Pow(2, 13), MidpointRounding.AwayFromZero) },
                { "3", (int)Math.Round(Math.Pow(2, 14), MidpointRounding.AwayFromZero) },
            };
            // Every entry is looked up by its exact canonical name, so a name missing from
            // DataFieldMap throws when the screen first activates.
            FieldsList = new()
            {
                new ApplicationMonitorLine(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx0001.CondRsltBrs"], null, 1, Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0030.BrsLimMax"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002F.BrsLimMin"], false, default),
                new ApplicationMonitorLine(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx000F.MeasRsltBrsMsw"], null, 0, Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002C.BrsRawRngChkEna"], 32641, 127, false),
                new ApplicationMonitorLine(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx0011.MeasRsltBrsAzMsw"], null, GAINRANGE[Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0004.BrsMeasAdcRngShSel"].ValueAsType?.ToString()],Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002C.AdcRngShChkEna"], 0x600, -0x600, true),
                new ApplicationMonitorLine(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx0002.CondRsltTAzc"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0003.TMeasEna"], 128, Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0031.TLimMax"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0031.TLimMin"],false,default),
                new ApplicationMonitorLine(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx0013.MeasRsltT"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0003.TMeasEna"], 0, Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002C.TRawRngChkEna"], 32641, 127, false),
                new ApplicationMonitorLine(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx0012.MeasRsltTAz"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0003.TMeasEna"], GAINRANGE[Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0006.TMeasAdcRngShSel"].ValueAsType?.ToString()],Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002C.AdcRngShChkEna"], 0x600, -0x600, true),
                new ApplicationMonitorLine(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx0003.CondRsltPtatAzc"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0003.PtatMeasEna"], 128, Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0032.PtatLimMax"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0032.PtatLimMin"],false,default),
                new ApplicationMonitorLine(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx0014.MeasRsltPtatAz"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0003.PtatMeasEna"], GAINRANGE["0"],Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002C.AdcRngShChkEna"], 0x600, -0x600, true),
                new ApplicationMonitorLine(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx0008.CondRsltBrsc"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0003.BrscMeasEna"], 128, Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0033.BrscLimMax"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0033.BrscLimMin"],false,default),
            };
            // These extra monitors exist only on the RAA2S4253, matching Is4253.
            if (Raa2s425xViewModel.PartNumber == Part.RAA2S4253)
            {
                // The same part check backs Is4253, so the view and these extra lines agree.
                FieldsList.Add(new ApplicationMonitorLine(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx000A.CondRsltCmv"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0003.CmvMeasEna"], 128, Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0036.CmvLimMax"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0036.CmvLimMin"],false,default));
                FieldsList.Add(new ApplicationMonitorLine(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx000B.CondRsltVddaAzc"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0003.VddaMeasEna"], 128, Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0037.VddaLimMax"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0037.VddaLimMin"],false,default));
                FieldsList.Add(new ApplicationMonitorLine(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx000C.CondRsltVtbAzc"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0003.VtbMeasEna"], 128, Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0038.VtbLimMax"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0038.VtbLimMin"],false,default));
                FieldsList.Add(new ApplicationMonitorLine(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx000D.CondRsltVdddAzc"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0003.VdddMeasEna"], 128, Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0039.VdddLimMax"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0039.VdddLimMin"],false,default));
                FieldsList.Add(new ApplicationMonitorLine(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx001B.MeasRsltVxAz"], null, GAINRANGE["0"],Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002C.AdcRngShChkEna"], 0x600, -0x600, false));
                FieldsList.Add(new ApplicationMonitorLine(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx0017.MeasRsltGain1"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0003.GainMeasEna"], 32, Raa2s425xViewModel.DataFieldMap["gain_1_lim_max"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0034.Gain1LimMin"], false,1023));
                FieldsList.Add(new ApplicationMonitorLine(Raa2s425xViewModel.DataFieldMap["OutMem.OutMem.Rx0018.MeasRsltGain2"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0003.GainMeasEna"], 32, Raa2s425xViewModel.DataFieldMap["gain_2_lim_max"], Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx0035.Gain2LimMin"], false,1023));
            }

            // FieldsList was replaced by a new list, so bindings must be told to re-read it.
            NotifyOfPropertyChange(nameof(FieldsList));
            #endregion
            // Subscribing last means Handle only runs once both collections exist.
            _eventAggregator.Subscribe(this);
        }

        /// <summary>
        /// As an async void override, the base call runs only after StopCycle's await completes. A
        /// non-empty DataFieldMap is required before stopping, and the flag is not checked.
        /// </summary>
        protected override async void OnDeactivate()
        {
            if(Raa2s425xViewModel.DataFieldMap.Count > 0 && CanStopCycle)
            {
                await StopCycle();
            }
            base.OnDeactivate();
        }

        protected override void OnClose()
        {
            // Pairs with the subscription made on the first activation.
            _eventAggregator.Unsubscribe(this);
            base.OnClose();
        }
    }
}
