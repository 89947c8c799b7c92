/*
 * Gathers the plugin's fixed text in one place: prompt messages, part numbers, memory and
 * calibration names, driver method names, option values and the keys of named fields. Every member
 * is a const, so its value is compiled into each caller, and changing one means rebuilding
 * whatever uses it. The groups are separate static classes and most values are strings, so the
 * compiler cannot stop a value from one group being passed where another group's value is
 * expected. Field keys come in two shapes: flat snake_case names and dotted paths into a memory
 * image.
 */
namespace RICBox.Product.R_RAA2S425x
{
    /// <summary>
    /// Messages come in pairs with a CAPTION partner, which fits the message and caption arguments
    /// of IQuestionService.ShowQuestion; REGISTERSCAPTION is the only caption with no message
    /// beside it.
    /// </summary>
    public static class Constants
    {
        public const string SHADOWMEMORYWRITE = "Do you want to overwrite device Shadow memory content?";
        public const string SHADOWMEMORYWRITECAPTION = "Shadow memory write";
        public const string SHADOWMEMORYREAD = "Do you want to overwrite Shadow memory content in RICBox?";
        public const string SHADOWMEMORYREADCAPTION = "Shadow memory read";
        public const string COPYSHADOWNVM = "Shadow memory content will overwrite current NVM content. Do you want to overwrite NVM?";
        public const string COPYSHADOWNVMCAPTION = "Copy Shadow to NVM";
        public const string REGISTERSCAPTION = "Registers";
    }

    /// <summary>
    /// Part numbers are ints, not strings like the other groups. Unknown is 0, so an int left at
    /// its default reads as Unknown, and the three parts follow as 1, 2 and 3.
    /// </summary>
    public static class Part
    {
        public const int Unknown = 0;
        public const int RAA2S4251 = 1;
        public const int RAA2S4252 = 2;
        public const int RAA2S4253 = 3;
    }

    /// <summary>
    /// These three names also appear as the first segment of the dotted keys in FieldNames: Shadow
    /// for the ApplCfg fields and OutMem for the CondRslt fields.
    /// </summary>
    public static class Memory
    {
        public const string Nvm = "Nvm";
        public const string OutMem = "OutMem";
        public const string Shadow = "Shadow";
    }

    /// <summary>
    /// Each value equals its own constant name, so the text can be matched straight back to the
    /// member.
    /// </summary>
    public static class AFEMemorySet
    {
        public const string Current = "Current";
        public const string BestFit = "BestFit";
        public const string Adjusted = "Adjusted";
    }

    /// <summary>
    /// Names are snake_case strings that the compiler ties to nothing. A changed character changes
    /// the name for every caller at once, and a typo still compiles.
    /// </summary>
    public static class DriverMethodNames
    {
        public const string Connect = "connect";
        public const string PowerOff = "power_off";
        public const string EnterCommandMode = "enter_command_mode";
        public const string EnterNormalMode = "enter_normal_mode";
        public const string ReadOutputWithoutWrite = "read_output_without_write";
        public const string ReadMemory = "read_memory";
        public const string OverwriteVirtualMemory = "overwrite_virtual_memory";
        public const string StartMeasCycle = "start_meas_cycle";
        public const string StartCycleShadow = "start_cycle_shadow";
        public const string StopRun = "stop_run";
        public const string RunXsocAdj = "run_xsoc_adj";
        public const string StartMeasBrsc = "start_meas_brsc";
        public const string AcquireInitialCmvData = "acquire_initial_cmv_data";
        public const string AcquireCmvData = "acquire_cmv_data";
        public const string ApplyAfeGainCheckSetting = "apply_afe_gain_check_setting";
        public const string WriteShadow = "write_shadow";
        public const string CopyShadowToNvm = "copy_shadow_to_nvm";
        public const string CopyNvmToShadow = "copy_nvm_to_shadow";
        public const string Calibrate = "calibrate";
        public const string AnalogRead = "analog_read";
        public const string SetDac = "set_dac";
        public const string DumpMemory = "dump_memory";
        public const string LoadDump = "load_dump";
        public const string SwitchAnalogInterface = "switch_analog_interface";
    }

    /// <summary>
    /// OWI has the same text as OutMdOptions.OWI, so a bare string comparison cannot tell which
    /// group a value came from.
    /// </summary>
    public static class SerialProtocol
    {
        public const string OWI = "OWI";
        public const string I2C = "I2C";
    }

    /// <summary>
    /// Constant names and values differ in places: BridgeCalibration holds "Bridge" and
    /// AnalogFrontEndHarmonization holds "AnalogFrontEnd". The value is the text that travels, so
    /// renaming a constant is harmless while editing its value is not.
    /// </summary>
    public static class CalibrationType
    {
        public const string BridgeCalibration = "Bridge";
        public const string AnalogFrontEndHarmonization = "AnalogFrontEnd";
        public const string DigitalZoom = "DigitalZoom";
        public const string DacTargets = "DacTargets";
        public const string Brsc = "Brsc";
        public const string CMVCoefficients = "CMVCoefficients";
        public const string CMVLimits = "CMVLimits";
        public const string AFEGainCheck = "AFEGainCheck";
    }

    /// <summary>
    /// Options are digit strings, not numbers. TwoPoint is "2" and equals only that text, never the
    /// int 2, and None is "0" rather than null or empty.
    /// </summary>
    public static class CmvCalibrationTypeOptions
    {
        public const string None = "0";
        public const string Single = "1";
        public const string TwoPoint = "2";
        public const string ThreePoint = "3";
    }

    /// <summary>
    /// Named after the OutMd field key in FieldNames. Ana and OWI hold upper-case text, and
    /// ordinary string equality is case-sensitive.
    /// </summary>
    public static class OutMdOptions
    {
        public const string Ana = "ANA";
        public const string OWI = "OWI";
    }

    /// <summary>
    /// Named after the OwiWinMd field key, which shares register segment Rx0028 with OutMd.
    /// </summary>
    public static class OwiWinMdOptions
    {
        public const string Ana1stRslt = "ANA_1ST_RSLT";
        public const string AnaStrtWin = "ANA_STRT_WIN";
    }

    /// <summary>
    /// Keys match by exact text, so spelling and casing are part of the key. The flat names mix
    /// snake_case with a few camelCase ones such as runXsocAdjCnt. The dotted ones read memory,
    /// section, Rx register segment and field.
    /// </summary>
    public static class FieldNames
    {
        // Initialize
        public const string CalibrationNonlinearityOption = "calibration_nonlinearity_option";
        public const string CalibrationTemperatureCompensationOption = "calibration_temperature_compensation_option";
        public const string CalibrationOutputString = "calibration_output_string";
        public const string CalibrationAverageOption = "calibration_average_option";

        // Connect
        public const string IsInCommandMode = "is_in_command_mode";
        public const string AdapterName = "adapter_name";

        // Xsoc adj
        public const string RunXsocAdjCnt = "runXsocAdjCnt";
        public const string RunXsocAdjStrtSel = "runXsocAdjStrtSel";

        /// <summary>
        /// RunXsocAdjResultsN holds the plain text "run_xsoc_adj_results".
        /// SelectedRunXsocAdjResults below is that same text with a selected_ prefix, so the two
        /// keys stay distinct.
        /// </summary>
        public const string RunXsocAdjResultsN = "run_xsoc_adj_results";

        // Xsoc adj
        public const string SelectedRunXsocAdjResults = "selected_run_xsoc_adj_results";

        // Analog out
        public const string SignalSpan = "signal_span";
        /// <summary>
        /// Each bound of a range is its own key: clipping limits and DAC settings split into Min
        /// and Max, and readings into High and Low. The switch outputs have numbered 0 and 1
        /// thresholds and levels that share one hysteresis key.
        /// </summary>
        public const string SwitchOutThreshold0 = "switch_out_threshold0";
        public const string SwitchOutThreshold1 = "switch_out_threshold1";
        public const string SwitchOutHysteresis = "switch_out_hysteresis";
        public const string SwitchOutLevel0 = "switch_out_level0";
        public const string SwitchOutLevel1 = "switch_out_level1";
        public const string Vdde = "vdde";
        public const string AnalogOutOutputClippingLimitMin = "analog_out_output_clipping_limit_min";
        public const string AnalogOutOutputClippingLimitMax = "analog_out_output_clipping_limit_max";
        public const string AnalogOutReadingHigh = "analog_out_reading_high";
        public const string AnalogOutReadingLow = "analog_out_reading_low";
        public const string AnalogOutSetDacMin = "analog_out_set_dac_min";
        public const string AnalogOutSetDacMax = "analog_out_set_dac_max";
        public const string AnalogOutDrMd = "analog_out_dr_md";

        // MeasBrsc
        public const string BrscMode = "brsc_mode";
        public const string BrscCalibrationType = "brsc_calibration_type";

        // Measure and Adjust
        public const string P1Target = "P1Target";
        /// <summary>
        /// Targets run from P1 to P4, but the PxTy keys are uneven: P1 and P2 each have T0 to T3,
        /// while P3 and P4 have only T0, which gives ten PxTy keys in all.
        /// </summary>
        public const string P2Target = "P2Target";
        public const string P3Target = "P3Target";
        public const string P4Target = "P4Target";
        public const string P1T0 = "P1T0";
        public const string P1T1 = "P1T1";
        public const string P1T2 = "P1T2";
        public const string P1T3 = "P1T3";
        public const string P2T0 = "P2T0";
        public const string P2T1 = "P2T1";
        public const string P2T2 = "P2T2";
        public const string P2T3 = "P2T3";
        public const string P3T0 = "P3T0";
        public const string P4T0 = "P4T0";

        // Bridge calibration
        public const string T0 = "T0";
        /// <summary>
        /// T0 to T3 are short keys of their own, distinct from the PxTy keys above even though
        /// those end in the same letters.
        /// </summary>
        public const string T1 = "T1";
        public const string T2 = "T2";
        public const string T3 = "T3";

        public const string BridgeResistance = "bridge_resistance";

        // CMV Calibration
        public const string CmvCalibrationType = "cmv_calibration_type";

        // Watchdog Timer
        public const string WatchdogOperation = "watchdog_operation";
        public const string WatchdogAction = "watchdog_action";

        // Continuous reading
        public const string ContinuousOutputRead1 = "continuous_output_read_1";
        public const string ContinuousOutputRead2 = "continuous_output_read_2";
        public const string ContinuousReadingPoints = "continuous_reading_points";
        public const string ContinuousReadingDelay = "continuous_reading_delay";
        public const string ContinuousReadingDelayCustom = "continuous_reading_delay_custom";

        // Normal mode
        public const string NormalModePoints = "normal_mode_points";
        public const string NormalModeDelay = "normal_mode_delay";
        public const string NormalModeDelayCustom = "normal_mode_delay_custom";

        // Failure confirmation
        public const string FailureConfirmationFaultDuration = "failure_confirmation_fault_duration";

        // Serial adapter
        public const string SerialAdapterProtocol = "serial_adapter_protocol";

        // RICBoard
        public const string BoardFirmwareVersion = "board_firmware_version";

        // Shadow memory mapping
        public const string BrsMeasAdcRngShSel = "Shadow.ApplCfg.Rx0004.BrsMeasAdcRngShSel";
        /// <summary>
        /// Path keys follow Shadow.ApplCfg.Rx&lt;register&gt;.&lt;field&gt;, and several fields can
        /// share one register segment, as the four BrsMeasAdc keys all do under Rx0004.
        /// </summary>
        public const string BrsMeasAdcMsbRsl = "Shadow.ApplCfg.Rx0004.BrsMeasAdcMsbRsl";
        public const string BrsMeasAdcLsbRsl = "Shadow.ApplCfg.Rx0004.BrsMeasAdcLsbRsl";
        public const string BrsMeasAdcLsb2Rsl = "Shadow.ApplCfg.Rx0004.BrsMeasAdcLsb2Rsl";

        public const string BrsMeasPgaXsocEna = "Shadow.ApplCfg.Rx0005.BrsMeasPgaXsocEna";
        public const string BrsMeasPgaXsocVal = "Shadow.ApplCfg.Rx0005.BrsMeasPgaXsocVal";
        public const string BrsMeasPgaGainSelXsoc = "Shadow.ApplCfg.Rx0005.BrsMeasPgaGainSelXsoc";
        public const string BrsMeasPgaGainSel = "Shadow.ApplCfg.Rx0005.BrsMeasPgaGainSel";

        public const string BrsMeasZoom = "Shadow.ApplCfg.Rx000C.BrsMeasZoom";
        public const string BrsCondTSel = "Shadow.ApplCfg.Rx000C.BrsCondTSel";

        public const string BrsOffsWght3 = "Shadow.ApplCfg.Rx000D.BrsOffsWght3";
        public const string BrsOffsWght2 = "Shadow.ApplCfg.Rx000D.BrsOffsWght2";
        public const string BrsOffsWght1 = "Shadow.ApplCfg.Rx000D.BrsOffsWght1";
        public const string BrsOffsWght0 = "Shadow.ApplCfg.Rx000D.BrsOffsWght0";

        /// <summary>
        /// The four offset weights share Rx000D, but each offset coefficient has its own register,
        /// and the numbering runs backwards as the segment counts up: BrsOffsCoeff3 is Rx000E and
        /// BrsOffsCoeff0 is Rx0011. Gain (Rx0012, then Rx0013 to Rx0016) and nonlinearity (Rx0017,
        /// then Rx0018 to Rx001B) repeat the same layout.
        /// </summary>
        public const string BrsOffsCoeff3 = "Shadow.ApplCfg.Rx000E.BrsOffsCoeff3";
        public const string BrsOffsCoeff2 = "Shadow.ApplCfg.Rx000F.BrsOffsCoeff2";
        public const string BrsOffsCoeff1 = "Shadow.ApplCfg.Rx0010.BrsOffsCoeff1";
        public const string BrsOffsCoeff0 = "Shadow.ApplCfg.Rx0011.BrsOffsCoeff0";

        public const string BrsGainWght3 = "Shadow.ApplCfg.Rx0012.BrsGainWght3";
        public const string BrsGainWght2 = "Shadow.ApplCfg.Rx0012.BrsGainWght2";
        public const string BrsGainWght1 = "Shadow.ApplCfg.Rx0012.BrsGainWght1";
        public const string BrsGainWght0 = "Shadow.ApplCfg.Rx0012.BrsGainWght0";

        public const string BrsGainCoeff3 = "Shadow.ApplCfg.Rx0013.BrsGainCoeff3";
        public const string BrsGainCoeff2 = "Shadow.ApplCfg.Rx0014.BrsGainCoeff2";
        public const string BrsGainCoeff1 = "Shadow.ApplCfg.Rx0015.BrsGainCoeff1";
        public const string BrsGainCoeff0 = "Shadow.ApplCfg.Rx0016.BrsGainCoeff0";

        public const string BrsNonlinWght3 = "Shadow.ApplCfg.Rx0017.BrsNonlinWght3";
        public const string BrsNonlinWght2 = "Shadow.ApplCfg.Rx0017.BrsNonlinWght2";
        public const string BrsNonlinWght1 = "Shadow.ApplCfg.Rx0017.BrsNonlinWght1";
        public const string BrsNonlinWght0 = "Shadow.ApplCfg.Rx0017.BrsNonlinWght0";

        public const string BrsNonlinCoeff3 = "Shadow.ApplCfg.Rx0018.BrsNonlinCoeff3";
        public const string BrsNonlinCoeff2 = "Shadow.ApplCfg.Rx0019.BrsNonlinCoeff2";
        public const string BrsNonlinCoeff1 = "Shadow.ApplCfg.Rx001A.BrsNonlinCoeff1";
        public const string BrsNonlinCoeff0 = "Shadow.ApplCfg.Rx001B.BrsNonlinCoeff0";

        public const string SwitchDly0Sel = "Shadow.ApplCfg.Rx0024.SwitchDly0Sel";
        public const string SwitchDly1Sel = "Shadow.ApplCfg.Rx0024.SwitchDly1Sel";

        public const string OutMd = "Shadow.ApplCfg.Rx0028.OutMd";
        public const string OwiWinMd = "Shadow.ApplCfg.Rx0028.OwiWinMd";
        public const string AovTimeSel = "Shadow.ApplCfg.Rx0028.AovTimeSel";
        public const string SwitchMd = "Shadow.ApplCfg.Rx0028.SwitchMd";
        public const string AnaMd = "Shadow.ApplCfg.Rx0028.AnaMd";

        /// <summary>
        /// All eight failure-counter keys, four each for counters 1 and 2, share register segment
        /// Rx002D.
        /// </summary>
        public const string Failcnt1Thld = "Shadow.ApplCfg.Rx002D.Failcnt1Thld";
        public const string Failcnt1Max = "Shadow.ApplCfg.Rx002D.Failcnt1Max";
        public const string Failcnt1Dec = "Shadow.ApplCfg.Rx002D.Failcnt1Dec";
        public const string Failcnt1Inc = "Shadow.ApplCfg.Rx002D.Failcnt1Inc";
        public const string Failcnt2Thld = "Shadow.ApplCfg.Rx002D.Failcnt2Thld";
        public const string Failcnt2Max = "Shadow.ApplCfg.Rx002D.Failcnt2Max";
        public const string Failcnt2Dec = "Shadow.ApplCfg.Rx002D.Failcnt2Dec";
        public const string Failcnt2Inc = "Shadow.ApplCfg.Rx002D.Failcnt2Inc";

        /// <summary>
        /// These keys read from OutMem rather than Shadow, with OutMem repeated as the section, and
        /// each result has its own register from Rx0001 to Rx0003.
        /// </summary>
        public const string CondRsltBrs = "OutMem.OutMem.Rx0001.CondRsltBrs";
        public const string CondRsltTAzc = "OutMem.OutMem.Rx0002.CondRsltTAzc";
        public const string CondRsltPtatAzc = "OutMem.OutMem.Rx0003.CondRsltPtatAzc";
    }

    /// <summary>
    /// Max and Min are plain capitalised strings that match by exact text, like every other
    /// constant here.
    /// </summary>
    public static class Scale
    {
        public const string Max = "Max";
        public const string Min = "Min";
    }
}
