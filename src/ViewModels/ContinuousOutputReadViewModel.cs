/*
 * Runs a continuous read of the device output memory and plots two selected output fields as time
 * series. ReadMemory starts a shadow cycle, reads and mirrors "OutMem", then starts
 * ContinuousReading on the thread pool. Each loop pass reads the output, waits SetDelay
 * milliseconds, bumps _outputReadings and raises change notifications. Because the Output1Data and
 * Output2Data getters append a row every time they are read, these notifications are what grow the
 * graphs. StopReadMemory cancels the shared token, awaits the loop and then stops the run. Field
 * subscriptions made in OnInitialActivate are removed in OnClose.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using Python.Runtime;
using ElmerexNET.Core.Events;
using RICBox.Core;
using RICBox.Core.Events;
using RICBox.Core.ViewModels;
using Stylet;

namespace RICBox.Product.R_RAA2S425x.ViewModels;

public class ContinuousOutputReadViewModel : Screen, IHandleEvent<ConnectionChanged>
{
    /// <summary>
    /// Token source of the running loop; ReadMemory replaces it on each start and StopReadMemory
    /// cancels it.
    /// </summary>
    internal CancellationTokenSource? _cts;
    internal IWindowManager _windowManager;
    /// <summary>
    /// Formatted with X4 this gives "001F", so failure status bits are looked up under the prefix
    /// "OutMem.OutMem.Rx001F.".
    /// </summary>
    private const int OUTMEMFAILURESTATUS = 31;
    private const string RESERVEDKEYWORD = "reserved";
    private const int REGISTERCOLUMNS = 16;
    /// <summary>
    /// Status numbers span 0 to 15, and 16 is also the fallback number for a bit whose name is
    /// missing from FailureStatusFieldsEnum, so it never matches an entry in that range.
    /// </summary>
    private const int FAILURESTATUSES = 16;
    /// <summary>
    /// Milliseconds waited between device steps, and the floor for the delay between loop reads.
    /// </summary>
    private const int DEFAULTDELAY = 80;
    private readonly IEventAgg _eventAggregator;
    private Task? _calledTask;
    /// <summary>
    /// Loop pass counter; it is the x value of each plotted row and the right edge of the axis, and
    /// CleanGraph resets it to 0.
    /// </summary>
    private int _outputReadings;
    private readonly DataTable _output1DataSource = new ();
    private readonly DataTable _output2DataSource = new ();
    public List<StatusCheck> FailureStatusList { get; set; } = new();
    public ObservableCollection<IDataFieldLiveVM> OutputRegisters { get; set; } = new();
    /// <summary>
    /// Column headers "0" to "F" for the 16-wide register grid.
    /// </summary>
    public List<string> Columns { get; } =
        Enumerable.Range(0, REGISTERCOLUMNS).Select(n => n.ToString("X")).ToList();

    public ContinuousOutputReadViewModel(
        IEventAgg eventAggregator,
        IRaa2s425xViewModel raa2s425x,
        IWindowManager windowManager)
    {
        DisplayName = "Continuous Reading";
        _eventAggregator = eventAggregator;
        Raa2s425xViewModel = raa2s425x;
        // Both tables hold (step, value) integer rows, matching the Rows.Add(_outputReadings,
        // currentRead) calls in the data getters.
        _output1DataSource.Columns.AddRange(new[]
        {
            new DataColumn("step", typeof(int)),
            new DataColumn("value", typeof(int))
        });

        _output2DataSource.Columns.AddRange(new[]
        {
            new DataColumn("step", typeof(int)),
            new DataColumn("value", typeof(int))
        });
        _windowManager = windowManager;
    }

    #region Commands

    /// <summary>
    /// Reads the memory.
    /// </summary>
    public async Task ReadMemory()
    {
        try
        {
            // A loop that is still running is stopped before its token source is replaced.
            _cts?.Cancel();
            // Each run gets a fresh token, so cancelling a past run cannot affect this one.
            _cts = new CancellationTokenSource();

            CleanGraph();

            await this.Raa2s425xViewModel.Raa2s425xProduct.StartCycleShadow();
            // Thread.Sleep blocks the current thread for 80 ms rather than yielding.
            Thread.Sleep(DEFAULTDELAY);

            await this.Raa2s425xViewModel.Raa2s425xProduct.ReadMemory("OutMem");
            Thread.Sleep(DEFAULTDELAY);

            await this.Raa2s425xViewModel.Raa2s425xProduct.OverwriteVirtualMemory("OutMem");

            // IsReading is set before the loop starts, and the product view model is told to
            // refresh its command states.
            Raa2s425xViewModel.IsReading = true;
            Raa2s425xViewModel.RaiseCanExecuteChangedProductVM();
            // The loop task is not awaited here; it is kept so StopReadMemory can wait for it to
            // finish.
            _calledTask = ContinuousReading(_cts.Token);
        }
        catch (PythonException ex)
        {
            // A failed start first tears down any loop and run, then reports the lost link.
            await StopReadMemory();

            this.Raa2s425xViewModel.HandleLostCommunication(ex);
        }
    }

    /// <summary>
    /// Stops the read memory.
    /// </summary>
    public async Task StopReadMemory()
    {
        _cts?.Cancel();
        if (_calledTask != null)
        {
            // The loop checks its token only at the top of each pass, so this await lets an
            // in-flight read finish before StopRun is sent.
            await _calledTask;
        }

        // StopRun is sent only with a live link in command mode; otherwise just the reading flag
        // is cleared.
        if (Raa2s425xViewModel.IsInCommandMode && Raa2s425xViewModel.IsConnected)
        {
            try
            {
                await this.Raa2s425xViewModel.Raa2s425xProduct.StopRun();
                Thread.Sleep(DEFAULTDELAY);
            }
            catch (PythonException ex)
            {
                this.Raa2s425xViewModel.HandleLostCommunication(ex);
            }
        }

        Raa2s425xViewModel.IsReading = false;
        Raa2s425xViewModel.RaiseCanExecuteChangedProductVM();
    }
    #endregion

    #region Methods

    /// <summary>
    /// Handles the connection changed event.
    /// </summary>
    /// <param name="e">The event.</param>
    public async void Handle(ConnectionChanged e)
    {
        // On disconnect the loop is stopped before the command guards are refreshed.
        if (!e.IsConnected)
        {
            await StopReadMemory();
        }

        NotifyOfPropertyChange(() => CanReadMemory);
        NotifyOfPropertyChange(() => CanStopReadMemory);
    }

    /// <summary>
    /// Acquires the data.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    internal virtual Task ContinuousReading(CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    await this.Raa2s425xViewModel.Raa2s425xProduct.ReadOutputWithoutWrite();
                    // The delay is recomputed every pass, so a changed delay setting applies from
                    // the next read.
                    Thread.Sleep(SetDelay());

                    // Incremented before notifying, so the rows added by the getters carry the new
                    // step.
                    ++_outputReadings;

                    NotifyOfPropertyChange(() => Raa2s425xViewModel);
                    NotifyOfPropertyChange(() => Read1);
                    NotifyOfPropertyChange(() => Read2);
                    NotifyOfPropertyChange(() => FailureStatusList);
                    NotifyOfPropertyChange(() => MaxXAxis);
                    NotifyOfPropertyChange(() => MinXAxis);
                    NotifyOfPropertyChange(() => Output1Data);
                    // The second series is fed only when it tracks a different field from the
                    // first, so one field is not plotted twice.
                    if (IsNotDuplicateField)
                    {
                        NotifyOfPropertyChange(() => Output2Data);
                    }
                }
            }
            catch (PythonException ex)
            {
                // A communication failure ends the loop here; the reading flag is cleared since
                // StopReadMemory is not called on this path.
                this.Raa2s425xViewModel.IsReading = false;
                this.Raa2s425xViewModel.RaiseCanExecuteChangedProductVM();
                this.Raa2s425xViewModel.HandleLostCommunication(ex);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Custom values are seconds: "0.5" gives 500 ms, while "0.05" gives 50, which is not above 80
    /// and so keeps 80. Other choices are parsed as whole milliseconds, so "200" gives 200.
    /// "Minimum", an unparsable value or a custom value with an error violation all yield 80.
    /// </summary>
    internal int SetDelay()
    {
        var delayMs = DEFAULTDELAY;
        var delay = Raa2s425xViewModel.DataFieldMap["continuous_reading_delay"];
        var delayCustom =
            Raa2s425xViewModel.DataFieldMap["continuous_reading_delay_custom"];
        if (IsCustomDelay)
        {
            if (!delayCustom.IsAnyViolationAnError)
            {
                if (double.TryParse(delayCustom.ValueAsType?.ToString(), out var val) && val * 1000 > DEFAULTDELAY)
                {
                    delayMs = (int)(val * 1000);
                }
            }
        }
        else if (delay.ValueAsType?.ToString() != "Minimum")
        {
            if (int.TryParse(delay.ValueAsType?.ToString(), out var val))
            {
                delayMs = val;
            }
        }

        return delayMs;
    }

    /// <summary>
    /// Builds the register grid and the failure status list by appending to the existing
    /// collections, so it runs once, on initial activation.
    /// </summary>
    internal void InitializeCollections()
    {
        var statusList = Enumerable.Range(0, FAILURESTATUSES).ToList();

        foreach (var register in Raa2s425xViewModel.DataFields)
        {
            if (register.IsBitSet)
            {
                // Only fields whose maximum prints as 32767 or 65535 (16-bit wide) go into the
                // grid.
                if (register.MaxValue.ToString() == Int16.MaxValue.ToString(
                        System.Globalization.CultureInfo.InvariantCulture) ||
                    register.MaxValue.ToString() == UInt16.MaxValue.ToString(
                        System.Globalization.CultureInfo.InvariantCulture))
                {
                    if (register.CanonicalName.StartsWith("OutMem.OutMem.",
                            StringComparison.InvariantCulture))
                    {
                        // Inactive fields are still kept when their name ends in "reserved".
                        if (register.IsActive
                            || register.CanonicalName.EndsWith(RESERVEDKEYWORD,
                                StringComparison.InvariantCulture))
                            OutputRegisters.Add(register);
                    }
                }

                // Active single-bit fields under register 0x1F each become a status entry numbered
                // from FailureStatusFieldsEnum.
                if (register.IsActive && register.IsSingleBit && register.CanonicalName.StartsWith(
                        $"OutMem.OutMem.Rx{OUTMEMFAILURESTATUS:X4}.",
                        StringComparison.InvariantCulture))
                {
                    var toAdd = new StatusCheck(register,
                        OutputMemoryFields.FailureStatusFieldsEnum.GetValueOrDefault(
                            register.CanonicalName, FAILURESTATUSES));
                    FailureStatusList.Add(toAdd);
                    // The number a register claims is taken out of the free set; a fallback of 16
                    // removes nothing.
                    statusList.Remove(toAdd.Number);
                }
            }
        }

        // Each number from 0 to 15 not claimed by a register gets a placeholder entry.
        var queueStatus = new Queue<int>(statusList);
        while (queueStatus.Count > 0)
        {
            FailureStatusList.Add(new StatusCheck(queueStatus.Dequeue()));
        }

        // Registers are ordered by canonical name, which sets their grid position.
        OutputRegisters = new ObservableCollection<IDataFieldLiveVM>(
                OutputRegisters
                    .OrderBy(e => e.CanonicalName));

        // Highest number first, so a fallback 16 entry sorts ahead of 15.
        FailureStatusList = new List<StatusCheck>(FailureStatusList.OrderByDescending(e => e.Number));
    }

    /// <summary>
    /// Called when initial activation is complete.
    /// </summary>
    protected override void OnInitialActivate()
    {
        base.OnInitialActivate();

        InitializeCollections();
        Raa2s425xViewModel.DataFieldMap["continuous_output_read_1"].PropertyChanged +=
            ContinuousOutputRead1Metadata_PropertyChanged;
        Raa2s425xViewModel.DataFieldMap["continuous_output_read_2"].PropertyChanged +=
            ContinuousOutputRead2Metadata_PropertyChanged;
        Raa2s425xViewModel.DataFieldMap["continuous_reading_points"].PropertyChanged +=
            ContinuousReadingPoints_PropertyChanged;
        Raa2s425xViewModel.DataFieldMap["continuous_reading_delay"].PropertyChanged +=
            ContinuousReadingDelay_PropertyChanged;

        _eventAggregator.Subscribe(this);
    }

    /// <summary>
    /// Called when the <see cref="Stylet.Conductor{T}.ActiveItem" /> is deactivated.
    /// </summary>
    protected override async void OnDeactivate()
    {
        // A running read is stopped on deactivation only when the map has entries and the link is
        // up.
        if (Raa2s425xViewModel.DataFieldMap.Count > 0)
        {
            if (Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsReading)
            {
                await StopReadMemory();
            }
        }

        base.OnDeactivate();
    }

    /// <summary>
    /// Called after deactivation, immediately after <see cref="Stylet.Screen.IsActive" /> is set to false.
    /// </summary>
    protected override void OnClose()
    {
        // Handlers are detached only when the map holds entries.
        if (Raa2s425xViewModel.DataFieldMap.Count > 0)
        {
            Raa2s425xViewModel.DataFieldMap["continuous_output_read_1"].PropertyChanged -=
                ContinuousOutputRead1Metadata_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["continuous_output_read_2"].PropertyChanged -=
                ContinuousOutputRead2Metadata_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["continuous_reading_points"].PropertyChanged -=
                ContinuousReadingPoints_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["continuous_reading_delay"].PropertyChanged -=
                ContinuousReadingDelay_PropertyChanged;
        }

        _eventAggregator.Unsubscribe(this);

        base.OnClose();
    }

    /// <summary>
    /// Creates the rows labels.
    /// </summary>
    /// <param name="registers">The registers.</param>
    /// <returns>A <see cref="List{string}"/> containg the labels for every 16 registers.</returns>
    private static List<string> CreateRowsLabels(
        ObservableCollection<IDataFieldLiveVM> registers)
    {
        var result = new List<string>();

        // Ceiling division: 20 registers gives 1 + 1 = 2 rows, labelled "00h" and "10h".
        var requiredRows = (registers.Count / REGISTERCOLUMNS) + (registers.Count % REGISTERCOLUMNS == 0 ? 0 : 1);

        for (var i = 0; i < requiredRows; i++)
        {
            result.Add((i * REGISTERCOLUMNS).ToString("X2") + "h");
        }

        return result;
    }

    private void CleanGraph()
    {
        _output1DataSource.Rows.Clear();
        _output2DataSource.Rows.Clear();
        _outputReadings = 0;
        NotifyOfPropertyChange(() => IsNotDuplicateField);
        NotifyOfPropertyChange(() => Output1Data);
        NotifyOfPropertyChange(() => Output2Data);
    }

    private void ContinuousOutputRead1Metadata_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Choosing another field for series 1 drops its old points so values of different fields
        // do not mix.
        _output1DataSource.Rows.Clear();
        
        // The new choice may now equal or differ from series 2, so the duplicate check and both
        // series are refreshed.
        NotifyOfPropertyChange(() => IsNotDuplicateField);
        NotifyOfPropertyChange(() => Output1Data);
        NotifyOfPropertyChange(() => Output2Data);
    }
    private void ContinuousOutputRead2Metadata_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        _output2DataSource.Rows.Clear();
        
        NotifyOfPropertyChange(() => IsNotDuplicateField);
        NotifyOfPropertyChange(() => Output2Data);
    }
    private void ContinuousReadingPoints_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changing the point count moves the left edge of the x window.
        NotifyOfPropertyChange(() => MinXAxis);
    }
    
    private void ContinuousReadingDelay_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        NotifyOfPropertyChange(() => IsCustomDelay);
    }
    #endregion

    #region Properties

    /// <summary>
    /// Gets the Product.
    /// </summary>
    /// <value>
    /// The Product.
    /// </value>
    public IRaa2s425xViewModel Raa2s425xViewModel { get; }

    /// <summary>
    /// Gets a value indicating whether this instance can Read Memory.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance can Read Memory; otherwise, <c>false</c>.
    /// </value>
    public bool CanReadMemory => Raa2s425xViewModel.IsInCommandMode
                                 && Raa2s425xViewModel.IsConnected;

    /// <summary>
    /// Gets a value indicating whether this instance can Stop Read Memory.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance can Stop Read Memory; otherwise, <c>false</c>.
    /// </value>
    public bool CanStopReadMemory => Raa2s425xViewModel.IsInCommandMode
                                     && Raa2s425xViewModel.IsConnected;

    public bool IsCustomDelay => Raa2s425xViewModel.DataFieldMap["continuous_reading_delay"]
                                     .ValueAsType?.ToString() == "Custom";

    /// <summary>
    /// Two-step lookup: the selector field's value is the key of the field whose value is shown.
    /// </summary>
    public string? Read1 => Raa2s425xViewModel
        .DataFieldMap[
            Raa2s425xViewModel.DataFieldMap["continuous_output_read_1"].ValueAsType?.ToString()!
        ].ValueAsType?.ToString();

    public string? Read2 => Raa2s425xViewModel
        .DataFieldMap[
            Raa2s425xViewModel.DataFieldMap["continuous_output_read_2"].ValueAsType?.ToString()!
        ].ValueAsType?.ToString();

    public bool IsNotDuplicateField
    {
        get
        {
            var field1 = Raa2s425xViewModel.DataFieldMap[
                Raa2s425xViewModel.DataFieldMap["continuous_output_read_1"].ValueAsType?.ToString()!];
            var field2 = Raa2s425xViewModel.DataFieldMap[
                Raa2s425xViewModel.DataFieldMap["continuous_output_read_2"].ValueAsType?.ToString()!];

            // The two selections count as duplicates when they resolve to the same canonical name.
            return field1.CanonicalName != field2.CanonicalName;
        }
    }

    public DataTable Output1Data
    {
        get
        {
            // Parsed as Int16, so a value outside -32768 to 32767 or a non-numeric value throws.
            var currentRead = Int16.Parse(Raa2s425xViewModel
                .DataFieldMap[
                    Raa2s425xViewModel.DataFieldMap["continuous_output_read_1"].ValueAsType?.ToString()!]
                .ValueAsType?.ToString()!);
            var maxNumberOfReadings = Int32.Parse(Raa2s425xViewModel
                .DataFieldMap["continuous_reading_points"].ValueAsType?.ToString()!);
            // Oldest rows are trimmed only down to the point count before one row is added, so
            // with 100 points the table settles at 101 rows.
            while (_output1DataSource.Rows.Count > maxNumberOfReadings)
            {
                _output1DataSource.Rows.RemoveAt(0);
            }

            _output1DataSource.Rows.Add(_outputReadings, currentRead);
            return _output1DataSource;
        }
    }

    public DataTable Output2Data
    {
        get
        {
            var currentRead = Int16.Parse(Raa2s425xViewModel
                .DataFieldMap[
                    Raa2s425xViewModel.DataFieldMap["continuous_output_read_2"].ValueAsType?.ToString()!]
                .ValueAsType?.ToString()!);
            var maxNumberOfReadings = Int32.Parse(Raa2s425xViewModel
                .DataFieldMap["continuous_reading_points"].ValueAsType?.ToString()!);
            while (_output2DataSource.Rows.Count > maxNumberOfReadings)
            {
                _output2DataSource.Rows.RemoveAt(0);
            }

            _output2DataSource.Rows.Add(_outputReadings, currentRead);
            return _output2DataSource;
        }
    }

    /// <summary>
    /// With 250 readings and 100 points, the x window runs from 150 to 250; MinXAxis is negative
    /// until the count passes the point count.
    /// </summary>
    public int MaxXAxis => _outputReadings;

    public int MinXAxis => _outputReadings - Int32.Parse(Raa2s425xViewModel
        .DataFieldMap["continuous_reading_points"].ValueAsType?.ToString()!);

    public List<string> RowsOutputRegisters
    {
        get
        {
            var list = CreateRowsLabels(OutputRegisters);
            // "OutMem" heads the row labels, ahead of the hex offsets.
            list.Insert(0, "OutMem");
            return list;
        }
    }

    #endregion
}
