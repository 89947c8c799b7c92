/*
 * Drives the analog front end, bridge calibration and output config view models on a fresh Host
 * per test. Each test sets chip inputs through Host.Chip and fields through
 * DataFieldMap.SetAndLock, then checks field values, status lines and recorded messages. Dialog
 * answers must be queued in Windows.Answers before the call that asks, because a question met with
 * an empty queue is cancelled. Host.ConnectedScreen connects and waits until the Nvm, OutMem and
 * Shadow diffs are empty, so later Diffs checks see only what the test itself wrote.
 */
using RICBox.Product.R_RAA2S425x.ViewModels;

namespace RICBox.Product.R_RAA2S425x.Tests;

/// <summary>The calibration tabs on a connected chip: analog front end, bridge calibration, output config.</summary>
public class CalibrationTests
{
    /// <summary>
    /// Canonical DataFieldMap names used across several tests; CondRsltBrs is the output memory
    /// result that each Measure copies into the named point field.
    /// </summary>
    private const string GainSel = "Shadow.ApplCfg.Rx0005.BrsMeasPgaGainSel";
    private const string XsocVal = "Shadow.ApplCfg.Rx0005.BrsMeasPgaXsocVal";
    private const string CondRsltBrs = "OutMem.OutMem.Rx0001.CondRsltBrs";

    [Fact]
    public async Task Analog_front_end_measures_finds_the_best_fit_sweeps_XSOC_and_takes_the_picked_step()
    {
        using var host = new Host();
        var afe = host.ConnectedScreen<AnalogFrontEndViewModel>();
        // The bridge input is set on the chip before Measure, so the stored point reflects 0.6
        // mV/V.
        host.Chip("bridge_mv_per_v", 0.6);
        await afe.Measure("P1T0");
        // Measure stores the fresh CondRsltBrs reading under the point name, so both fields hold
        // the same number.
        Assert.Equal(host.Number(CondRsltBrs), host.Number("P1T0"));

        await afe.Calculate();
        // The best-fit table shows the gain as the text 768, while the GainSel field itself holds
        // 9.
        Assert.Equal("768", afe.BestFitCalculated[GainSel]);
        Assert.Equal(9L, host.Number(GainSel));
        Assert.Contains("Best fit values calculated", host.Status);

        // One true answer is queued for the sweep's question; with the queue empty the question
        // would be cancelled instead.
        host.Windows.Answers.Enqueue(true);
        await afe.RunXSOCSweep();
        // After the sweep the gain field reads 21, no longer the best-fit 9.
        Assert.Equal(21L, host.Number(GainSel));
        // Enumerable.Range(28, 8) gives the eight step labels 28 through 35, so index 3 is XSOC 31
        // and index 4 is XSOC 32.
        Assert.Equal(Enumerable.Range(28, 8).Select(n => n.ToString()), afe.RunXsocAdjStrtSelLabel);
        // No message with the XSOC adjustment caption is recorded during the sweep.
        Assert.DoesNotContain(host.Ui.Messages, m => m.Caption == "XSOC adjustment");
        // Step 3 is XSOC 31: 0.6 mV/V * 768 * 16 + 512.
        Assert.Equal("24.06 %", afe.Txt_run_xsoc_adj_results3);
        // With IsPercent off, the same step 3 shows the raw count 7885 instead of a percentage.
        afe.IsPercent = false;
        Assert.Equal("7885", afe.Txt_run_xsoc_adj_results3);

        // Picking step 3 while step 4 (the current XSOC value, 32) is selected.
        Assert.True(afe.RunXsocAdjStrtSelSelected[4].Value);
        // Step 3 is set before step 4 is cleared; the checks below show that clearing the old step
        // leaves XSOC at the newly picked 31.
        afe.RunXsocAdjStrtSelSelected[3].Value = true;
        afe.RunXsocAdjStrtSelSelected[4].Value = false;
        Assert.Equal(31L, host.Number(XsocVal));
        Assert.Equal("31", afe.BestFitCalculated[XsocVal]);
        // The picked step's raw result is kept in selected_run_xsoc_adj_results and matches the
        // 7885 shown for step 3.
        Assert.Equal(7885L, host.Number("selected_run_xsoc_adj_results"));

        // Leaving the tab drops the best fit set; a step picked after that still sets XSOC.
        afe.Deactivate();
        afe.Activate();
        // Index 2 of the labels 28..35 is 30, the XSOC value expected after the tab is
        // reactivated.
        afe.RunXsocAdjStrtSelSelected[2].Value = true;
        Assert.Equal(30L, host.Number(XsocVal));
    }

    [Fact]
    public async Task Analog_front_end_refuses_a_resolution_of_16_bits_reports_the_drivers_limit_and_zooms()
    {
        using var host = new Host();
        var afe = host.ConnectedScreen<AnalogFrontEndViewModel>();
        var map = host.ViewModel.DataFieldMap;
        // WriteShadow with BestFit before any calculation fails, and the failure arrives as an
        // alert, not as an exception out of the await.
        await afe.WriteShadow("BestFit");
        Assert.Equal(("Alert", "Shadow write failed", "Information"), host.Ui.Messages.Last());

        // With both resolution fields at 3, Calculate stops at the 16-bit check; lowering the LSB
        // field to 2 lets the next run reach the span check.
        map["Shadow.ApplCfg.Rx0004.BrsMeasAdcMsbRsl"].SetAndLock(3);
        map["Shadow.ApplCfg.Rx0004.BrsMeasAdcLsbRsl"].SetAndLock(3);
        await afe.Calculate();
        Assert.Equal(("Alert", "Configured ADC resolution must be lower than 16", "Calculation Aborted"), host.Ui.Messages.Last());
        map["Shadow.ApplCfg.Rx0004.BrsMeasAdcLsbRsl"].SetAndLock(2);

        // A signal span of 0.01 makes the harmonization report the 15-bit limit; only the start of
        // the message and its caption are checked.
        map["signal_span"].SetAndLock(0.01);
        await afe.Calculate();
        Assert.StartsWith("Maximum allowed ADC resolution of 15 bits is exceeded", host.Ui.Messages.Last().Message);
        Assert.Equal("Harmonization Result", host.Ui.Messages.Last().Caption);

        // Points at 0.5 and 1.5 mV/V give the 1 mV/V span named below, and two true answers are
        // queued for the questions CalculateDigitalZoom asks.
        host.Chip("bridge_mv_per_v", 0.5);
        await afe.Measure("P1T0");
        host.Chip("bridge_mv_per_v", 1.5);
        await afe.Measure("P2T0");
        host.Windows.Answers.Enqueue(true);
        host.Windows.Answers.Enqueue(true);
        await afe.CalculateDigitalZoom();
        // The measured span 2136 zooms by 2^3; it is 1 mV/V at gain 96 with the gain coefficient 800.
        Assert.Equal(2136L, host.Number("P2T0") - host.Number("P1T0"));
        Assert.Equal(3L, host.Number("Shadow.ApplCfg.Rx000C.BrsMeasZoom"));
        Assert.Equal("1", afe.ExpectedSignalSpan);
        // One Shadow word at 12 is read back; 12 is 0x0C, the register of BrsMeasZoom, and finding
        // no Shadow diffs shows the zoom reached the chip.
        await host.Device.ReadMemory("Shadow", 12, 1);
        Assert.Empty(host.Diffs("Shadow"));
    }

    [Fact]
    public async Task Bridge_calibration_measures_points_and_temperatures_calculates_and_writes_the_coefficients()
    {
        using var host = new Host();
        var bridge = host.ConnectedScreen<BridgeCalibrationViewModel>();
        var map = host.ViewModel.DataFieldMap;
        host.Chip("bridge_mv_per_v", 2.0);
        await bridge.Measure("P2T1");
        Assert.Equal(host.Number(CondRsltBrs), host.Number("P2T1"));
        // Measure also fills T1; at the chip's default temperature it is (25 + 40) * 128 = 8320.
        Assert.Equal((25 + 40) * 128L, host.Number("T1"));
        // With BrsCondTSel at 0, the 85 °C reading is stored as (85 + 50) * 128 = 17280, an offset
        // of 50 where the earlier measurement used 40.
        map["Shadow.ApplCfg.Rx000C.BrsCondTSel"].SetAndLock(0);
        host.Chip("temperature_c", 85.0);
        await bridge.MeasureTemp("T2");
        Assert.Equal((85 + 50) * 128L, host.Number("T2"));

        await bridge.Measure("P2T0");
        // Copying P2T0 into P1T0 makes the two points equal, and the calculation on them is
        // expected to report Calibration failed.
        map["P1T0"].SetAndLock(host.Field("P2T0"));
        await bridge.Calculate();
        Assert.Equal(("Alert", "Calibration failed", "Calibration Result"), host.Ui.Messages.Last());

        // Remeasuring P1T0 at 0.5 mV/V gives two distinct points, so the next calculation
        // succeeds.
        host.Chip("bridge_mv_per_v", 0.5);
        await bridge.Measure("P1T0");
        await bridge.Calculate();
        Assert.Contains("Calibration successful", host.Status);
        bridge.ShowCalibrationLog();
        // The log opens as exactly one MessageViewModel in the window manager's Shown list, and
        // its text starts with Result = 0.
        Assert.StartsWith("Result = 0", host.Windows.Shown.OfType<MessageViewModel>().Single().Text);

        // WriteShadow asks before writing, so a true answer is queued; the cycle that follows at
        // 2.0 mV/V must land in the 29480..29500 band set by the written coefficients.
        host.Windows.Answers.Enqueue(true);
        await bridge.WriteShadow();
        host.Chip("bridge_mv_per_v", 2.0);
        await host.Device.StartMeasurementCycle();
        Assert.InRange(host.Number(CondRsltBrs), 29480, 29500);
    }

    [Fact]
    public void Bridge_calibration_enables_the_points_of_its_orders_and_shows_weights_and_coefficients_in_hex()
    {
        using var host = new Host();
        var bridge = host.Get<BridgeCalibrationViewModel>();
        var map = host.ViewModel.DataFieldMap;
        // Quadratic nonlinearity with linear temperature compensation enables three targets, T0
        // and T1, and the points and buttons of that combination, with P3 measured at T0 only.
        map["calibration_nonlinearity_option"].SetAndLock("Quadratic");
        map["calibration_temperature_compensation_option"].SetAndLock("Linear");
        var enabled = bridge.EnableKeysCalibrationMatrix.Where(p => p.Value).Select(p => p.Key).ToHashSet();
        Assert.Equal(new[] { "P1Target", "P2Target", "P3Target", "P1T0", "P1T1", "P2T0", "P2T1", "P3T0", "T0", "T1",
            "BtnP1T0", "BtnP1T1", "BtnP2T0", "BtnP2T1", "BtnP3T0", "BtnT0", "BtnT1" }.ToHashSet(), enabled);
        // Linear with Cubic swaps the set: the P2T3 button is enabled while P3T0 is not.
        map["calibration_nonlinearity_option"].SetAndLock("Linear");
        map["calibration_temperature_compensation_option"].SetAndLock("Cubic");
        enabled = bridge.EnableKeysCalibrationMatrix.Where(p => p.Value).Select(p => p.Key).ToHashSet();
        Assert.Contains("BtnP2T3", enabled);
        Assert.DoesNotContain("P3T0", enabled);

        map["Shadow.ApplCfg.Rx000D.BrsOffsWght1"].SetAndLock(12);
        // A coefficient of -1 shows in hex as 0xFFFF, its 16-bit two's complement, and
        // coefficients pad to four digits, as 0x0000 for a zero gain coefficient; a weight of 12
        // prints unpadded as 0xC.
        map["Shadow.ApplCfg.Rx0010.BrsOffsCoeff1"].SetAndLock(-1);
        Assert.Equal("12", bridge.TxtBrsOffsWght1);
        bridge.IsHex = true;
        Assert.Equal("0xC", bridge.TxtBrsOffsWght1);
        Assert.Equal("0xFFFF", bridge.TxtBrsOffsCoeff1);
        Assert.Equal("0x0000", bridge.TxtBrsGainCoeff0);
    }

    [Fact]
    public async Task Output_config_reads_the_analog_output_sets_the_DAC_and_updates_or_keeps_the_DAC_targets()
    {
        using var host = new Host();
        var output = host.ConnectedScreen<OutputConfigViewModel>();
        var map = host.ViewModel.DataFieldMap;
        await output.SetDAC("Max");
        await output.ReadAnalog("Max");
        // 90 % of the 12-bit DAC is 3686, 4.501 V of a 5 V supply.
        Assert.Equal(4.501, Convert.ToDouble(host.Field("analog_out_reading_high")), 3);
        await output.SetDAC("Min");
        await output.ReadAnalog("Min");
        Assert.Equal(0.501, Convert.ToDouble(host.Field("analog_out_reading_low")), 3);
        // Each chart row pairs a DAC percent with the volts read, low point first, and leaves the
        // first column empty.
        var chart = output.ChartDataAnalog;
        Assert.Equal(new object[] { "", 10.0, 0.501 }, chart.Rows[0].ItemArray);
        Assert.Equal(new object[] { "", 90.0, 4.501 }, chart.Rows[1].ItemArray);

        // Answering false leaves P1Target at 10; only the second run, answered true, writes the
        // clipped targets.
        host.Windows.Answers.Enqueue(false);
        await output.CalculateDACTargets();
        Assert.Equal(10.0, Convert.ToDouble(host.Field("P1Target")));
        // Clipping 5 % to 95 %: levels 14, 86, 41 and 59 %, through the DAC as read (10.02 % to 90.02 %).
        host.Windows.Answers.Enqueue(true);
        await output.CalculateDACTargets();
        Assert.Equal(new[] { 13.98, 85.98, 40.98, 58.98 }, new[] { "P1", "P2", "P3", "P4" }.Select(p => Convert.ToDouble(host.Field(p + "Target"))));
        Assert.Contains("Targets updated", host.Status);
        // A non-numeric max value makes SetDAC record an error message.
        map["analog_out_set_dac_max"].SetAndLock("high");
        await output.SetDAC("Max");
        Assert.Equal(("Error", "Invalid max value.", "Set DAC Error"), host.Ui.Messages.Last());

        // A failed calculation fills the empty log, so the log button is refreshed.
        var changed = new List<string>();
        // Property changes are recorded from here on, so the test can see that the failed
        // Calculate raised CanShowCalibrationLog.
        output.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        await output.Calculate();
        Assert.Equal(("Alert", "Calibration failed", "Calibration Result"), host.Ui.Messages.Last());
        Assert.Contains(nameof(output.CanShowCalibrationLog), changed);

        // P1T0 1000 and P2T0 9000 give distinct points, so this calculation succeeds and its log
        // starts with Result = 0.
        host.ViewModel.DataFieldMap["P1T0"].SetAndLock(1000);
        host.ViewModel.DataFieldMap["P2T0"].SetAndLock(9000);
        await output.Calculate();
        output.ShowCalibrationLog();
        Assert.StartsWith("Result = 0", host.Windows.Shown.OfType<MessageViewModel>().Single().Text);
        host.Windows.Answers.Enqueue(true);
        await output.WriteShadow();
        // Reading all of Shadow back with no diffs left shows the written values match the view
        // model.
        await host.Device.ReadMemory("Shadow");
        Assert.Empty(host.Diffs("Shadow"));
    }

    [Fact]
    public void Output_config_draws_the_switch_out_steps_and_names_the_clipping_volts_and_the_output_picture()
    {
        using var host = new Host();
        var output = host.Get<OutputConfigViewModel>();
        // This test never connects: the chart, clipping volts and picture come from field values
        // alone.
        output.Activate();
        var map = host.ViewModel.DataFieldMap;
        // Steps reads the X column of ChartData; the first and last rows sit at -1000 and 1000 and
        // bound the line on both sides.
        double[] Steps() => output.ChartData.Rows.Cast<System.Data.DataRow>().Select(r => (double)r["step"]).ToArray();

        // Normal mode: on at 40 % (X 20), off at 40 - 5 % (X 83).
        Assert.Equal(new[] { -1000.0, 20, 20, 83, 83, 1000 }, Steps());
        // Values alternate between 10 and 90, so the switch draws as a step up and back down.
        Assert.Equal(new[] { 10.0, 10, 90, 90, 10, 10 }, output.ChartData.Rows.Cast<System.Data.DataRow>().Select(r => (double)r["value"]));
        map["Shadow.ApplCfg.Rx0028.SwitchMd"].SetAndLock(1);
        map["Shadow.ApplCfg.Rx0024.SwitchDly0Sel"].SetAndLock(5);
        // Window mode: on from 40 % to 60 + 5 % (X 20 to 26.25), second window 60 % to 40 - 5 % shifted by 0.8 * delay 5.
        Assert.Equal(new[] { -1000.0, 20, 20, 26.25, 26.25, 78 + 4, 78 + 4, 83 + 4, 83 + 4, 1000 }, Steps());

        // With a 5 V supply these limits are 95 % and 5 %, 4.75 V and 0.25 V.
        Assert.Equal(4.75, output.MaxOutputClippingLimitVolts);
        Assert.Equal(0.25, output.MinOutputClippingLimitVolts);
        Assert.EndsWith("/OutMd-ANA_OwiWinMd-1stRslt_AovTimeSel-0_LDR.png", output.ImageSource);
        // Setting analog_out_dr_md to 1 turns LDR into UDR in the picture name, and AovTimeSel 2
        // appears in it as X.
        map["analog_out_dr_md"].SetAndLock(1);
        map["Shadow.ApplCfg.Rx0028.AovTimeSel"].SetAndLock(2);
        Assert.EndsWith("/OutMd-ANA_OwiWinMd-1stRslt_AovTimeSel-X_UDR.png", output.ImageSource);
        // OutMd 1 replaces the whole name with the OWI picture, whatever the other settings are.
        map["Shadow.ApplCfg.Rx0028.OutMd"].SetAndLock(1);
        Assert.EndsWith("/OutMd-OWI.png", output.ImageSource);
    }
}
