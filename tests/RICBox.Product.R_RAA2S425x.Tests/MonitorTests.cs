/*
 * Exercises the safety monitor, sensor supervision, common mode voltage, application monitor,
 * failure confirmation, watchdog, continuous reading and normal mode view models on a fresh Host
 * per test. Tests that check only derived fields and charts just activate a screen; the rest
 * connect through Host.ConnectedScreen, which waits for the memory diffs to settle. Writes are
 * checked by reading Shadow back and inspecting the diffs left. Both reading loops are waited on
 * with Host.Eventually, then stopped, and must add nothing more afterwards.
 */
using RICBox.Product.R_RAA2S425x.ViewModels;

namespace RICBox.Product.R_RAA2S425x.Tests;

/// <summary>The safety monitor tabs and the two reading loops on a connected chip.</summary>
public class MonitorTests
{
    [Fact]
    public void Safety_monitor_tabs_follow_the_part_and_the_4253_adds_its_extra_checks()
    {
        // Part RAA2S4253B yields six safety tabs, with common mode voltage second.
        using var host = new Host("RAA2S4253B");
        var safety = host.Get<SafetyMonitorsViewModel>();
        safety.Activate();
        Assert.IsType<CommonModeVoltageViewModel>(safety.Items[1]);
        Assert.Equal(6, safety.Items.Count);

        var hardware = safety.Items.OfType<HardwareMonitorViewModel>().Single();
        hardware.Activate();
        // ModifyAll("0") zeroes all seven hardware fields; InitFaultToTempDmEna follows it, while
        // BrsRawRngChkEna stays 1 and so is not among them.
        hardware.ModifyAll("0");
        Assert.Equal(7, hardware.FieldsList.Count);
        Assert.All(hardware.FieldsList, field => Assert.Equal(0L, Convert.ToInt64(field.ValueAsType)));
        Assert.Equal(0L, host.Number("Shadow.ApplCfg.Rx002C.InitFaultToTempDmEna"));
        Assert.Equal(1L, host.Number("Shadow.ApplCfg.Rx002C.BrsRawRngChkEna"));

        var failure = safety.Items.OfType<FailureConfirmationViewModel>().Single();
        failure.Activate();
        // ModifyAll("1") sets all sixteen failure fields to 1; the second one is
        // VddaRngFailcntSel.
        failure.ModifyAll("1");
        Assert.Equal(16, failure.FieldsList.Count);
        Assert.Equal("Shadow.ApplCfg.Rx002E.VddaRngFailcntSel", failure.FieldsList[1].CanonicalName);
        Assert.All(failure.FieldsList, field => Assert.Equal(1L, Convert.ToInt64(field.ValueAsType)));

        var monitor = safety.Items.OfType<ApplicationMonitorViewModel>().Single();
        monitor.Activate();
        // Is4253 holds for this part, and the monitor lists sixteen rows.
        Assert.True(monitor.Is4253);
        Assert.Equal(16, monitor.FieldsList.Count);
    }

    [Fact]
    public async Task Sensor_supervision_measures_by_calibration_type_calculates_limits_and_writes_by_mode()
    {
        using var host = new Host();
        var brsc = host.ConnectedScreen<SensorSupervisionViewModel>();
        var map = host.ViewModel.DataFieldMap;
        // Calculate before any measurement reports the limits failure as an alert.
        await brsc.Calculate();
        Assert.Equal(("Alert", "Limits calculation failed", "Bridge-Sensor Supervision"), host.Ui.Messages.Last());

        // In the default mode, measuring p0 stores init and with-gain results but no temperature
        // result.
        await brsc.Measure("p0");
        Assert.True(host.HasResult("brsc_init_p0") && host.HasResult("brsc_with_gain_p0"));
        Assert.False(host.HasResult("brsc_temperature_p0"));
        // Mode 2 with calibration type 2 shows the with-temperature panels; there t1 stores
        // with-gain and temperature results without init, and t2 stores init and temperature.
        map["brsc_mode"].SetAndLock(2);
        map["brsc_calibration_type"].SetAndLock(2);
        Assert.True(brsc.WithTemperatureTypeVisible && brsc.SinglePointTypeOrWithTemperatureTypeVisible);
        Assert.False(brsc.SinglePointTypeVisible || brsc.NoneModeVisible);
        await brsc.Measure("t1");
        Assert.True(host.HasResult("brsc_with_gain_t1") && host.HasResult("brsc_temperature_t1"));
        Assert.False(host.HasResult("brsc_init_t1"));
        await brsc.Measure("t2");
        Assert.True(host.HasResult("brsc_init_t2") && host.HasResult("brsc_temperature_t2"));

        // 5 kOhm measures 100 * 128, so the limits are 90 and 110.
        await brsc.Calculate();
        Assert.Equal(90L, host.Number("Shadow.ApplCfg.Rx0033.BrscLimMin"));
        Assert.Equal(110L, host.Number("Shadow.ApplCfg.Rx0033.BrscLimMax"));
        // In mode 1 the write leaves register 0x33, which holds the calculated limits, different
        // from the chip; in mode 2 it is written too and no diff remains.
        map["brsc_mode"].SetAndLock(1);
        host.Windows.Answers.Enqueue(true);
        await brsc.WriteShadow();
        await host.Device.ReadMemory("Shadow");
        Assert.Equal(0x33, host.Diffs("Shadow").Single().Offset);
        map["brsc_mode"].SetAndLock(2);
        host.Windows.Answers.Enqueue(true);
        await brsc.WriteShadow();
        await host.Device.ReadMemory("Shadow");
        Assert.Empty(host.Diffs("Shadow"));
    }

    [Fact]
    public async Task Common_mode_voltage_acquires_points_calculates_coefficients_and_limits_and_writes_by_type()
    {
        using var host = new Host("RAA2S4253B");
        var cmv = host.ConnectedScreen<CommonModeVoltageViewModel>();
        var map = host.ViewModel.DataFieldMap;
        // Initial data at the default temperature, a point at 125 °C, then final data feed the
        // coefficient and limit calculations.
        await cmv.AcquireInitialData();
        host.Chip("temperature_c", 125.0);
        await cmv.AcquireData("125,50");
        await cmv.AcquireFinalData();
        await cmv.CalculateCoefficients();
        Assert.Contains("Coefficients calculated", host.Status);
        await cmv.CalculateLimits();
        // The common mode reads 127 at 25 °C and 137 at 125 °C; the limits keep 10 from both.
        Assert.Equal(127L - 10, host.Number("Shadow.ApplCfg.Rx0036.CmvLimMin"));
        Assert.Equal(137L + 10, host.Number("Shadow.ApplCfg.Rx0036.CmvLimMax"));

        // Under the default calibration type the write leaves diffs at 0x1E and 0x36; after
        // switching to type 3 a second write leaves none.
        host.Windows.Answers.Enqueue(true);
        await cmv.WriteShadow();
        await host.Device.ReadMemory("Shadow");
        Assert.Equal(new[] { 0x1E, 0x36 }, host.Diffs("Shadow").Select(d => d.Offset));
        map["cmv_calibration_type"].SetAndLock(3);
        // Type 3 shows the three-point and two-or-three-point panels and hides single mode.
        Assert.True(cmv.ThreePointsModeVisible && cmv.TwoOrThreePointsModeVisible && !cmv.SingleModeVisible);
        host.Windows.Answers.Enqueue(true);
        await cmv.WriteShadow();
        await host.Device.ReadMemory("Shadow");
        Assert.Empty(host.Diffs("Shadow"));
    }

    [Fact]
    public async Task Application_monitor_rows_status_list_cycle_gain_check_and_modify_all()
    {
        using var host = new Host();
        var monitor = host.ConnectedScreen<ApplicationMonitorViewModel>();
        var map = host.ViewModel.DataFieldMap;
        // Sixteen status entries, numbered 15 down to 0, all available on this part.
        Assert.Equal(Enumerable.Range(0, 16).Reverse(), monitor.FailureStatusList.Select(s => s.Number));
        Assert.All(monitor.FailureStatusList, status => Assert.True(status.IsAvailable));

        // The BRS row shows the result; disabling its check opens the limits, enabling restores them.
        var brs = monitor.FieldsList[0];
        Assert.Equal(host.Field("OutMem.OutMem.Rx0001.CondRsltBrs").ToString(), brs.DataForLimitCheck);
        // Row 0 shows the bridge result and row 3 shows 65, which is 25 + 40.
        Assert.Equal((25 + 40).ToString(), monitor.FieldsList[3].DataForLimitCheck);
        // Disabling the BRS check opens its limits to 0..32767; enabling it again restores the
        // minimum of 1000.
        brs.DisCheck = true;
        Assert.Equal(0L, host.Number("Shadow.ApplCfg.Rx002F.BrsLimMin"));
        Assert.Equal(32767L, host.Number("Shadow.ApplCfg.Rx0030.BrsLimMax"));
        brs.DisCheck = false;
        Assert.Equal(1000L, host.Number("Shadow.ApplCfg.Rx002F.BrsLimMin"));
        // DisCheck follows the limit values, so writing the open range directly reads back as
        // disabled.
        map["Shadow.ApplCfg.Rx002F.BrsLimMin"].SetAndLock(0);
        map["Shadow.ApplCfg.Rx0030.BrsLimMax"].SetAndLock(32767);
        Assert.True(brs.DisCheck);

        // A BRS limit below the result sets its status bit once written and read.
        map["Shadow.ApplCfg.Rx0030.BrsLimMax"].SetAndLock(100);
        // Only register 0x30 is written, so the chip has the lowered maximum before the cycle
        // starts.
        await host.Device.WriteShadow(0x30, 1);
        await monitor.StartCycle();
        Assert.True(monitor.IsCycleRunning);
        await monitor.ReadOutput();
        // Status entry 1 is the BRS range status, and its tooltip names that field.
        Assert.Equal("BrsRngStatus: ", monitor.FailureStatusList.Single(s => s.Number == 1).ToolTip);
        Assert.Equal(1L, host.Number("OutMem.OutMem.Rx001F.BrsRngStatus"));

        // Enabling GainMeasEna and applying the gain check settings stops the cycle, so it is
        // restarted on the device before Calculate.
        map["Shadow.ApplCfg.Rx0003.GainMeasEna"].SetAndLock(1);
        await monitor.ApplyAfeGainCheckSettings();
        Assert.False(monitor.IsCycleRunning);
        await host.Device.StartMeasurementCycle();
        await monitor.Calculate();
        // Calculate places the gain 1 limits 20 either side of 96.
        Assert.Equal(96L + 20, host.Number("gain_1_lim_max"));
        Assert.Equal(96L - 20, host.Number("Shadow.ApplCfg.Rx0034.Gain1LimMin"));

        // ModifyAll("0") clears enables and the temperature minimum, yet IsDisableAll stays false;
        // ModifyAll("1") restores them with TLimMin at 10 and keeps the BRS maximum of 100 written
        // earlier.
        monitor.ModifyAll("0");
        Assert.False(monitor.IsDisableAll);
        Assert.Equal(0L, host.Number("Shadow.ApplCfg.Rx0003.TMeasEna"));
        Assert.Equal(0L, host.Number("Shadow.ApplCfg.Rx002C.AdcRngShChkEna"));
        Assert.Equal(0L, host.Number("Shadow.ApplCfg.Rx0031.TLimMin"));
        monitor.ModifyAll("1");
        Assert.Equal(1L, host.Number("Shadow.ApplCfg.Rx0003.TMeasEna"));
        Assert.Equal(1L, host.Number("Shadow.ApplCfg.Rx002C.AdcRngShChkEna"));
        Assert.Equal(10L, host.Number("Shadow.ApplCfg.Rx0031.TLimMin"));
        Assert.Equal(100L, host.Number("Shadow.ApplCfg.Rx0030.BrsLimMax"));
    }

    [Fact]
    public void Failure_confirmation_charts_the_counter_and_watchdog_flags_follow_their_fields()
    {
        using var host = new Host();
        var failure = host.Get<FailureConfirmationViewModel>();
        failure.Activate();
        var map = host.ViewModel.DataFieldMap;
        // Threshold 2 of increment 2 (4), maximum 8, decrement 1 per clean sample, 10 faulty samples.
        map["Shadow.ApplCfg.Rx002D.Failcnt1Thld"].SetAndLock(1);
        map["Shadow.ApplCfg.Rx002D.Failcnt1Inc"].SetAndLock(1);
        // The counter peaks at the maximum of 8 and drains to 0; the status bit is 0 for the first
        // four rows and 1 from the fifth.
        Assert.Equal(4.0, failure.FailureCounterThreshold1Show);
        var rows = failure.ChartData1.Rows.Cast<System.Data.DataRow>().ToList();
        var counter = rows.Where(r => (string)r["line"] == "Failure Counter").Select(r => (double)r["value"]).ToList();
        Assert.Equal(8.0, counter.Max());
        Assert.Equal(0.0, counter.Last());
        var status = rows.Where(r => (string)r["line"] == "Failure Status Bit").Select(r => (double)r["label"]).ToList();
        Assert.Equal(new[] { 0.0, 0, 0, 0, 1, 1 }, status.Take(6));
        // A decrement of 0 sets IsFailureCounterDecrement1Zero.
        map["Shadow.ApplCfg.Rx002D.Failcnt1Dec"].SetAndLock(0);
        Assert.True(failure.IsFailureCounterDecrement1Zero);
        // A counter that never drains stops after 110 samples, each but the last drawn as two rows.
        Assert.Equal(2 * 110 - 1, failure.ChartData1.Rows.Cast<System.Data.DataRow>().Count(r => (string)r["line"] == "Failure Counter"));
        // Decrement 0.5 of increment 1 truncates to no decrement: it stops after 110 samples too.
        map["Shadow.ApplCfg.Rx002D.Failcnt1Dec"].SetAndLock(1);
        map["Shadow.ApplCfg.Rx002D.Failcnt1Inc"].SetAndLock(0);
        Assert.Equal(2 * 110 - 1, failure.ChartData1.Rows.Cast<System.Data.DataRow>().Count(r => (string)r["line"] == "Failure Counter"));

        var watchdog = host.Get<WatchdogViewModel>();
        watchdog.Activate();
        // By default the watchdog is not windowed and offers the digital core reset; operation 1
        // with action 1 makes it windowed and hides that reset.
        Assert.False(watchdog.IsWindowedWatchdog);
        Assert.True(watchdog.VisibleResetDigitalCore);
        map["watchdog_operation"].SetAndLock(1);
        map["watchdog_action"].SetAndLock(1);
        Assert.True(watchdog.IsWindowedWatchdog && watchdog.VisibleWindowedWatchdog);
        Assert.False(watchdog.VisibleResetDigitalCore);
    }

    [Fact]
    public async Task Continuous_reading_loops_until_stopped_and_brings_readings_to_both_series()
    {
        using var host = new Host();
        var reading = host.ConnectedScreen<ContinuousOutputReadViewModel>();
        // Seventeen output registers, the first being the reserved field at 0x00; the rows are
        // labelled OutMem, 00h and 10h.
        Assert.Equal(17, reading.OutputRegisters.Count);
        Assert.Equal("OutMem.OutMem.Rx0000.reserved", reading.OutputRegisters[0].CanonicalName);
        Assert.Equal(new[] { "OutMem", "00h", "10h" }, reading.RowsOutputRegisters);

        // Starting again while reading replaces the loop; Stop must still end every loop.
        await reading.ReadMemory();
        await reading.ReadMemory();
        // Both the view model's IsReading and the chip's running flag show the loop is live.
        Assert.True(host.ViewModel.IsReading);
        Assert.True(host.ChipState<bool>("running"));
        host.Chip("temperature_c", 50.0);
        // At 50 °C, Read2 becomes (50 + 40) * 128 = 11520; the test waits because the loop updates
        // on its own schedule.
        Host.Eventually(() => reading.Read2 == ((50 + 40) * 128).ToString());
        Assert.Equal(host.Field("OutMem.OutMem.Rx0001.CondRsltBrs").ToString(), reading.Read1);
        var points = reading.Output2Data.Rows.Count;
        Assert.Equal(points + 1, reading.Output2Data.Rows.Count);
        Assert.Equal((50 + 40) * 128, (int)reading.Output2Data.Rows[^1]["value"]);

        // After StopReadMemory, MaxXAxis must not move during half a second, so no loop is still
        // adding readings.
        await reading.StopReadMemory();
        Assert.False(host.ViewModel.IsReading);
        Assert.False(host.ChipState<bool>("running"));
        var readings = reading.MaxXAxis;
        Thread.Sleep(500);
        Assert.Equal(readings, reading.MaxXAxis);

        var map = host.ViewModel.DataFieldMap;
        // The delay defaults to 80 ms, the fixed choice "500" gives 500, and Custom 0.25 s gives
        // 250, while Custom 0.05 s (50 ms) is raised to the 80 ms floor.
        Assert.Equal(80, reading.SetDelay());
        map["continuous_reading_delay"].SetAndLock("500");
        Assert.Equal(500, reading.SetDelay());
        map["continuous_reading_delay"].SetAndLock("Custom");
        map["continuous_reading_delay_custom"].SetAndLock(0.25);
        Assert.Equal(250, reading.SetDelay());
        map["continuous_reading_delay_custom"].SetAndLock(0.05);
        Assert.Equal(80, reading.SetDelay());
    }

    [Fact]
    public async Task Normal_mode_reads_the_analog_output_in_percent_until_stopped_and_returns_to_command_mode()
    {
        using var host = new Host();
        var normal = host.ConnectedScreen<NormalModeViewModel>();
        // ReadAnalog leaves command mode and starts a reading loop.
        await normal.ReadAnalog();
        Assert.False(host.ViewModel.IsInCommandMode);
        Assert.True(host.ViewModel.IsReading);

        // CondRsltBrs 2016 of 32767 drives the output to 6.15 %, 63 of 1023 on the 10-bit adapter.
        Host.Eventually(() => normal.AnalogReadingRaw == "63");
        // A second ReadAnalog while the loop runs leaves the percentage at 6.15.
        await normal.ReadAnalog();
        Assert.Equal("6.15", normal.AnalogReading);
        // Switching the adapter to rsense changes only the raw count, from 63 to 252, while the
        // percentage stays 6.15.
        host.ViewModel.DataFieldMap["adapter_name"].SetAndLock("rsense");
        Host.Eventually(() => normal.AnalogReadingRaw == "252");
        Assert.Equal("6.15", normal.AnalogReading);
        Assert.Equal(6.15, (double)normal.ChartData.Rows[^1]["value"]);
        // Hiding the normalized reading sets the Y axis maximum to 4096.
        normal.IsNormReadingShown = false;
        Assert.Equal(4096, normal.MaxYAxis);

        // StopReadAnalog returns to command mode and ends reading; MaxXAxis staying put for 500 ms
        // shows no reading arrives afterwards.
        await normal.StopReadAnalog();
        Assert.True(host.ViewModel.IsInCommandMode);
        Assert.False(host.ViewModel.IsReading);
        var readings = normal.MaxXAxis;
        Thread.Sleep(500);
        Assert.Equal(readings, normal.MaxXAxis);

        var map = host.ViewModel.DataFieldMap;
        // The delay defaults to 120 ms; Custom 0.1 s (100 ms) is raised to that floor, while 0.3 s
        // gives 300.
        Assert.Equal(120, normal.SetDelay());
        map["normal_mode_delay"].SetAndLock("Custom");
        map["normal_mode_delay_custom"].SetAndLock(0.1);
        Assert.Equal(120, normal.SetDelay());
        map["normal_mode_delay_custom"].SetAndLock(0.3);
        Assert.Equal(300, normal.SetDelay());
    }
}
