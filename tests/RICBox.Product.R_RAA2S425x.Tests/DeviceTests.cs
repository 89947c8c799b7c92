using Python.Runtime;
using RICBox.Core.ViewModels;

namespace RICBox.Product.R_RAA2S425x.Tests;

/// <summary>Each group of Raa2s425x calls, through Python.NET, on the driver stand-in.</summary>
public class DeviceTests
{
    private const string GainCoeff = "Shadow.ApplCfg.Rx0016.BrsGainCoeff0";

    [Fact]
    public async Task Modes_follow_the_driver_and_need_a_supply_that_starts_the_chip()
    {
        using var host = new Host();
        Assert.True(host.Device.Connect(null));
        Assert.Equal(true, host.Field("is_in_command_mode"));
        await host.Device.EnterNormalMode();
        Assert.Equal(false, host.Field("is_in_command_mode"));
        await host.Device.EnterCommandMode();
        Assert.Equal(true, host.Field("is_in_command_mode"));

        host.Device.Disconnect();
        host.ViewModel.DataFieldMap["vdde"].SetAndLock(3.0);
        Assert.True(host.Device.Connect(null));
        Assert.Equal(false, host.Field("is_in_command_mode"));
    }

    [Fact]
    public async Task Memory_reads_leave_diffs_that_overwrite_clears_and_writes_and_copies_act_on_the_chip()
    {
        using var host = new Host();
        host.Device.Connect(null);
        List<MemoryDiff> Diffs(string memory) => host.ViewModel.Diffs.AllDiffs.Where(d => d.MemType == memory).ToList();

        // The chip's NVM holds trimmed coefficients that the virtual copy lacks.
        var shadowDiff = Diffs("Shadow").Single(d => d.Offset == 0x16);
        Assert.Equal(new[] { 0 }, shadowDiff.VmValue);
        Assert.Equal(new[] { 800 }, shadowDiff.DeviceValue);
        await host.Device.OverwriteVirtualMemory("Shadow", 0x16, 1);
        Assert.Equal(800L, Convert.ToInt64(host.Field(GainCoeff)));
        Assert.DoesNotContain(Diffs("Shadow"), d => d.Offset == 0x16);
        await host.Device.OverwriteVirtualMemory("Shadow");
        Assert.Empty(Diffs("Shadow"));

        host.ViewModel.DataFieldMap[GainCoeff].SetAndLock(-5);
        await host.Device.ReadMemory("Shadow", 0x16, 1);
        Assert.Equal(new[] { 800 }, Diffs("Shadow").Single().DeviceValue);
        Assert.Equal("", await host.Device.WriteShadow(0x16, 1));
        await host.Device.ReadMemory("Shadow");
        Assert.Empty(Diffs("Shadow"));

        // The write reached the chip's Shadow only; copying it to NVM makes NVM differ from the copy.
        await host.Device.OverwriteVirtualMemory("Nvm");
        await host.Device.CopyShadowToNVM();
        await host.Device.ReadMemory("Nvm");
        Assert.Equal(new[] { 0xFFFB }, Diffs("Nvm").Single(d => d.Offset == 0x16).DeviceValue);
        host.ViewModel.DataFieldMap[GainCoeff].SetAndLock(7);
        await host.Device.WriteShadow();
        await host.Device.CopyNVMToShadow();
        await host.Device.ReadMemory("Shadow");
        Assert.Equal(new[] { 0xFFFB }, Diffs("Shadow").Single().DeviceValue);
    }

    [Fact]
    public async Task A_measurement_cycle_fills_OutMem_from_the_bridge_input_and_the_chip_settings()
    {
        using var host = new Host();
        host.Device.Connect(null);
        await host.Device.StartMeasurementCycle(2);
        var first = Convert.ToInt32(host.Field("OutMem.OutMem.Rx000F.MeasRsltBrsMsw"));

        host.Chip("bridge_mv_per_v", 2.0);
        await host.Device.StartMeasurementCycle();
        Assert.Equal(2 * first, Convert.ToInt32(host.Field("OutMem.OutMem.Rx000F.MeasRsltBrsMsw")));

        // XSOC shifts the raw result once the setting is written to the chip.
        host.ViewModel.DataFieldMap["Shadow.ApplCfg.Rx0005.BrsMeasPgaXsocEna"].SetAndLock(1);
        host.ViewModel.DataFieldMap["Shadow.ApplCfg.Rx0005.BrsMeasPgaXsocVal"].SetAndLock(36);
        await host.Device.StartMeasurementCycle();
        Assert.Equal(2 * first, Convert.ToInt32(host.Field("OutMem.OutMem.Rx000F.MeasRsltBrsMsw")));
        await host.Device.WriteShadow(5, 1);
        await host.Device.StartMeasurementCycle();
        Assert.Equal(2 * first - 4 * 512, Convert.ToInt32(host.Field("OutMem.OutMem.Rx000F.MeasRsltBrsMsw")));
        await Assert.ThrowsAsync<PythonException>(() => host.Device.StartMeasurementCycle(17));
    }

    [Fact]
    public async Task Bridge_calibration_maps_the_measured_points_onto_their_targets()
    {
        using var host = new Host();
        host.Device.Connect(null);
        await host.Device.OverwriteVirtualMemory("Shadow");
        var map = host.ViewModel.DataFieldMap;
        async Task<int> Measure(double input)
        {
            host.Chip("bridge_mv_per_v", input);
            await host.Device.StartMeasurementCycle();
            return Convert.ToInt32(host.Field("OutMem.OutMem.Rx0001.CondRsltBrs"));
        }

        map["P1T0"].SetAndLock(await Measure(0.5));
        map["P2T0"].SetAndLock(await Measure(2.0));
        await host.Device.Calibrate("Bridge");
        Assert.StartsWith("Result = 0", (string)host.Field("calibration_output_string"));

        await host.Device.WriteShadow(0x0D, 0x0F);
        Assert.InRange(await Measure(2.0), 29480, 29500);
        Assert.InRange(await Measure(0.5), 3267, 3287);

        map["P2T0"].SetAndLock(map["P1T0"].ValueAsType);
        await host.Device.Calibrate("Bridge");
        Assert.StartsWith("Result = 1", (string)host.Field("calibration_output_string"));
    }

    [Fact]
    public async Task Analog_reads_give_the_DAC_output_in_adapter_bits_and_store_volts_in_the_named_field()
    {
        using var host = new Host();
        host.Device.Connect(null);
        await host.Device.SetDAC(2048);
        Assert.Equal(512, await host.Device.ReadAnalog("analog_out_reading_high"));
        Assert.Equal(2.501, Convert.ToDouble(host.Field("analog_out_reading_high")), 3);
        host.ViewModel.DataFieldMap["adapter_name"].SetAndLock("rsense");
        Assert.Equal(2048, await host.Device.ReadAnalog());
        await Assert.ThrowsAsync<PythonException>(() => host.Device.SetDAC(4096));
    }

    [Fact]
    public async Task A_dump_saved_from_one_memory_loads_back_into_it()
    {
        using var host = new Host();
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Dump.ini");
        host.ViewModel.DataFieldMap[GainCoeff].SetAndLock(1234);
        await host.Device.SaveDump(path, "Shadow");
        Assert.Contains("[Shadow]", File.ReadAllText(path));

        host.ViewModel.DataFieldMap[GainCoeff].SetAndLock(-1);
        Assert.Equal("Loaded 64 words into the virtual Shadow memory", await host.Device.LoadDump(path));
        Assert.Equal(1234L, Convert.ToInt64(host.Field(GainCoeff)));
    }

    [Fact]
    public async Task A_driver_error_reaches_the_caller_as_a_PythonException()
    {
        using var host = new Host();
        await Assert.ThrowsAsync<PythonException>(() => host.Device.ReadMemory("Shadow"));
        host.Device.Connect(null);
        host.Chip("link_up", false);
        var error = await Assert.ThrowsAsync<PythonException>(() => host.Device.ReadOutputWithoutWrite());
        Assert.Contains("No answer from the device", error.Message);
        host.Chip("link_up", true);
    }
}
