/*
 * Drives a live analog readout and chart for a connected device. ReadAnalog puts the device in
 * normal mode with analog output on, then starts a background loop that reads a sample, waits the
 * configured delay, bumps a sample counter and raises change notifications. Chart rows are
 * appended inside the AnalogReading getter, so each re-read of that property after a notification
 * adds one point. StopReadAnalog cancels the loop, awaits it, and then returns the device to
 * command mode. Settings come from the shared DataFieldMap, whose field events are hooked on first
 * activation and unhooked on close.
 */
using ElmerexNET.Core.Events;
using RICBox.Core.Events;
using RICBox.Core.ViewModels;
using Stylet;
using System;
using System.Data;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    /// <summary>
    /// Receives ConnectionChanged through the event aggregator once OnInitialActivate subscribes
    /// it; a disconnect stops any running read.
    /// </summary>
    public class NormalModeViewModel : Screen, IHandleEvent<ConnectionChanged>
    {
        private readonly IEventAgg _eventAggregator;

        /// <summary>
        /// Token source of the current loop, replaced on each ReadAnalog after the old one is
        /// cancelled; it is null until the first start, hence the null-conditional cancels.
        /// </summary>
        internal CancellationTokenSource _cts;
        internal readonly DataTable _dataSource = new();
        /// <summary>
        /// Latest raw sample as invariant-culture text; the "0" start lets AnalogReading parse
        /// before any sample arrives.
        /// </summary>
        internal string _analogReadingRaw = "0";
        internal bool _isNormReadingShown = true;
        internal IWindowManager _windowManager;
        /// <summary>
        /// Task of the running loop, awaited by StopReadAnalog so the device restore only runs
        /// after the loop has exited.
        /// </summary>
        internal Task _calledTask;

        /// <summary>
        /// Raw y-axis maxima match the bit lengths used in AnalogReading: 2^10 = 1024 and 2^12 =
        /// 4096.
        /// </summary>
        private const int SSCRAWMAXYAXIS = 1024;
        private const int RSENSERAWMAXYAXIS = 4096;
        private const int NORMMAXYAXIS = 100;
        /// <summary>
        /// Milliseconds; used as the pause after each device command and as the default and floor
        /// for the sample delay.
        /// </summary>
        private const int DEFAULTDELAY = 120;

        /// <summary>
        /// Sample counter used as the x value of each chart row; CleanGraph resets it to 0.
        /// </summary>
        private int _readings = 0;
        private int _maxYAxis = NORMMAXYAXIS;

        private bool IsRSense => Raa2s425xViewModel.DataFieldMap["adapter_name"].ValueAsType?.ToString() == "rsense";

        public IRaa2s425xViewModel Raa2s425xViewModel { get; }
        public DataTable ChartData => _dataSource;
        public bool CanReadAnalog => Raa2s425xViewModel.IsConnected;
        public bool CanStopReadAnalog => Raa2s425xViewModel.IsConnected;
        public bool IsCustomDelay => Raa2s425xViewModel.DataFieldMap["normal_mode_delay"].ValueAsType?.ToString() == "Custom";
        public string AnalogReadingRaw => _analogReadingRaw;
        public string AnalogReading
        {
            get
            {
                // Converts raw counts to percent of full scale: a 10-bit raw 512 gives
                // 100*512/1024 = 50.00, and a 12-bit raw 4095 gives 99.98 after rounding to two
                // places.
                int bitLength = IsRSense ? 12 : 10;

                // Calcula el valor de la lectura analogica
                var currentValue = Math.Round(100 * double.Parse(_analogReadingRaw, CultureInfo.InvariantCulture) / Math.Pow(2, bitLength), 2, MidpointRounding.AwayFromZero);
                // int.Parse throws if the points field is empty or not an integer.
                var pointsShown = int.Parse(Raa2s425xViewModel.DataFieldMap["normal_mode_points"].ValueAsType?.ToString(), CultureInfo.InvariantCulture);

                // Oldest rows go first; with 50 points and 50 rows nothing is removed, and the Add
                // below leaves 51.
                while (_dataSource.Rows.Count > pointsShown)
                    _dataSource.Rows.RemoveAt(0);

                // The normalized view stores the percent; otherwise the raw text goes into the
                // double-typed value column.
                if (_isNormReadingShown)
                    _dataSource.Rows.Add(_readings, currentValue);
                else
                    _dataSource.Rows.Add(_readings, _analogReadingRaw);

                return currentValue.ToString("0.00", CultureInfo.InvariantCulture);
            }
        }
        public bool IsNormReadingShown
        {
            get => _isNormReadingShown;
            set
            {
                SetAndNotify(ref _isNormReadingShown, value);
                // Switching views changes the y scale, and re-reading MaxYAxis also clears the
                // chart.
                NotifyOfPropertyChange(nameof(MaxYAxis));
            }
        }
        public int MaxYAxis
        {
            get
            {
                // Any re-read of the y limit empties the table and restarts the counter, so
                // percent rows and raw rows never share one chart.
                CleanGraph();

                var rawMax = IsRSense ? RSENSERAWMAXYAXIS : SSCRAWMAXYAXIS;

                _maxYAxis = _isNormReadingShown ? NORMMAXYAXIS : rawMax;

                return _maxYAxis;
            }
        }
        public int MaxXAxis => _readings;
        /// <summary>
        /// Keeps the x window a fixed width: after 30 readings with 50 points shown, the axis spans
        /// -20 to 30.
        /// </summary>
        public int MinXAxis => _readings - int.Parse(Raa2s425xViewModel.DataFieldMap["normal_mode_points"].ValueAsType?.ToString(), CultureInfo.InvariantCulture);

        public NormalModeViewModel(IEventAgg eventAggregator, IRaa2s425xViewModel raa2s425x, IWindowManager windowManager)
        {
            DisplayName = "Normal Mode";
            _eventAggregator = eventAggregator;
            Raa2s425xViewModel = raa2s425x;
            // Row values are added in this order, step then value.
            _dataSource.Columns.AddRange(new DataColumn[] {
                new DataColumn("step", typeof(int)),
                new DataColumn("value", typeof(double))
            });
            _windowManager = windowManager;
        }

        public async Task ReadAnalog()
        {
            try
            {
                // A loop that is still running is stopped before its token source is replaced.
                _cts?.Cancel();
                _cts = new CancellationTokenSource();

                // Fixed pauses of 400 and 120 ms follow each device command before the next is
                // sent.
                await Raa2s425xViewModel.Raa2s425xProduct.EnterNormalMode();
                Thread.Sleep(400);
                await Raa2s425xViewModel.Raa2s425xProduct.SwitchAnalog(true);
                Thread.Sleep(DEFAULTDELAY);

                // Set before the loop starts; OnDeactivate relies on it to decide whether to stop
                // reading.
                Raa2s425xViewModel.IsReading = true;
                Raa2s425xViewModel.RaiseCanExecuteChangedProductVM();

                // The loop is not awaited here; only its task is kept.
                _calledTask = ContinuousReading(_cts.Token);
            }
            catch (Python.Runtime.PythonException e)
            {
                // A communication failure during startup restores the device state and then
                // reports the loss.
                await StopReadAnalog();
                Raa2s425xViewModel.HandleLostCommunication(e);
            }
        }

        public async Task StopReadAnalog()
        {
            _cts?.Cancel();

            // Null if reading was never started.
            if (_calledTask != null)
                await _calledTask;

            await RestoreAfterNormalMode();
        }

        /// <summary>
        /// The handler is async void because the interface method returns void.
        /// </summary>
        public async void Handle(ConnectionChanged e)
        {
            if (!e.IsConnected)
                await StopReadAnalog();

            NotifyOfPropertyChange(nameof(CanReadAnalog));
            NotifyOfPropertyChange(nameof(CanStopReadAnalog));
        }

        internal virtual Task ContinuousReading(CancellationToken cancellationToken) => Task.Run(async () =>
        {
            try
            {
                // Cancellation is checked only at the top of each pass, so a stop can wait up to
                // one read plus one delay.
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Valor de lectura analógica
                    var analogReading = await Raa2s425xViewModel.Raa2s425xProduct.ReadAnalog();
                    _analogReadingRaw = analogReading.ToString(CultureInfo.InvariantCulture);

                    // Tomo la lectura según el delay seleccionado
                    Thread.Sleep(SetDelay());

                    // Actualizo el límite del eje X (comienzo y fin)
                    _readings++;

                    NotifyOfPropertyChange(nameof(AnalogReadingRaw));
                    // Notifying AnalogReading is what makes the bound getter run and append a
                    // chart row.
                    NotifyOfPropertyChange(nameof(AnalogReading));
                    NotifyOfPropertyChange(nameof(MaxXAxis));
                    NotifyOfPropertyChange(nameof(MinXAxis));
                }
            }
            catch (Python.Runtime.PythonException e)
            {
                // A failure ends the loop after restoring the device and reporting the lost
                // communication.
                await RestoreAfterNormalMode();
                Raa2s425xViewModel.HandleLostCommunication(e);
            }
        }, cancellationToken);

        /// <summary>
        /// Picks the pause between samples in ms: Custom 0.5 gives 500, Custom 0.1 gives 100, which
        /// is not above 120, so 120 is kept; "Minimum" gives 120; "250" gives 250; text that is not
        /// an integer gives 120.
        /// </summary>
        internal int SetDelay()
        {
            int result = DEFAULTDELAY;

            var normalModeDelay = Raa2s425xViewModel.DataFieldMap["normal_mode_delay"];
            var customNormalModeDelay = Raa2s425xViewModel.DataFieldMap["normal_mode_delay_custom"];

            if (IsCustomDelay)
            {
                // The custom seconds value is used only when the field has no violation flagged as
                // an error.
                if (!customNormalModeDelay.IsAnyViolationAnError)
                    if (double.TryParse(customNormalModeDelay.ValueAsType?.ToString(), out double customDelay) && (customDelay * 1000) > DEFAULTDELAY)
                        result = (int)(customDelay * 1000); // from seconds to milliseconds
            }
            else if (normalModeDelay.ValueAsType?.ToString() != "Minimum")
            {
                if (int.TryParse(normalModeDelay.ValueAsType?.ToString(), out int delay))
                    result = delay;
            }

            return result;
        }

        protected override void OnInitialActivate()
        {
            base.OnInitialActivate();

            // These handlers re-notify the axis and delay bindings when the settings change.
            Raa2s425xViewModel.DataFieldMap["adapter_name"].PropertyChanged += AdapterName_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["normal_mode_points"].PropertyChanged += NormalModePoints_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["normal_mode_delay"].PropertyChanged += NormalModeDelay_PropertyChanged;

            _eventAggregator.Subscribe(this);
        }

        protected override async void OnDeactivate()
        {
            // Stops only when the map has entries, the device is connected and a read is running.
            if (Raa2s425xViewModel.DataFieldMap.Count > 0 && Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsReading)
                await StopReadAnalog();

            base.OnDeactivate();
        }

        protected override void OnClose()
        {
            // Unhooking is skipped when the map is empty.
            if (Raa2s425xViewModel.DataFieldMap.Count > 0)
            {
                Raa2s425xViewModel.DataFieldMap["adapter_name"].PropertyChanged -= AdapterName_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["normal_mode_points"].PropertyChanged -= NormalModePoints_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["normal_mode_delay"].PropertyChanged -= NormalModeDelay_PropertyChanged;
            }

            _eventAggregator.Unsubscribe(this);
            base.OnClose();
        }

        private void CleanGraph()
        {
            // Raises ChartData so the chart redraws from the emptied table.
            _dataSource.Rows.Clear();
            _readings = 0;
            NotifyOfPropertyChange(nameof(ChartData));
        }

        private void AdapterName_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(nameof(IsRSense));
            NotifyOfPropertyChange(nameof(MaxYAxis));
        }

        private void NormalModePoints_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(nameof(MinXAxis));
        }

        private void NormalModeDelay_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(nameof(IsCustomDelay));
        }

        /// <summary>
        /// Device commands are sent only while connected, but IsReading is cleared in every case,
        /// even after a failure.
        /// </summary>
        private async Task RestoreAfterNormalMode()
        {
            try
            {
                if (Raa2s425xViewModel.IsConnected)
                {
                    await Raa2s425xViewModel.Raa2s425xProduct.SwitchAnalog(false);
                    Thread.Sleep(DEFAULTDELAY);
                    await Raa2s425xViewModel.Raa2s425xProduct.EnterCommandMode();
                    Thread.Sleep(DEFAULTDELAY);
                    // Rereads the device's "Shadow" memory once back in command mode.
                    await Raa2s425xViewModel.Raa2s425xProduct.ReadMemory("Shadow");
                    Thread.Sleep(DEFAULTDELAY);
                }
            }
            catch (Python.Runtime.PythonException e)
            {
                Raa2s425xViewModel.HandleLostCommunication(e);
            }

            Raa2s425xViewModel.IsReading = false;
            Raa2s425xViewModel.RaiseCanExecuteChangedProductVM();
        }
    }
}
