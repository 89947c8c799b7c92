/*
 * Describes a device product whose methods all return Tasks, so callers await each step. Memory
 * reads, overwrites and shadow writes have overloads that take an offset and count for part of a
 * memory. String parameters take names, and Constants holds matching sets such as Memory and
 * CalibrationType. PartNumber and HardwareRevision are read-only strings.
 */
using System.Threading.Tasks;
using RICBox.Core;
using Python.Runtime;

namespace RICBox.Product.R_RAA2S425x
{
    public interface IRaa2s425x : IProduct
    {
        Task EnterCommandMode();
        Task EnterNormalMode();
        Task ReadOutputWithoutWrite();
        Task ReadMemory(string memory);
        Task ReadMemory(string memory, int offset, int count);
        Task OverwriteVirtualMemory(string memory);
        Task OverwriteVirtualMemory(string memory, int offset, int count);
        Task StartMeasurementCycle(int averaging_option = 0);
        Task StartCycleShadow();
        Task StopRun();
        Task<bool> RunXsocAdj();
        Task StartMeasBrsc(string recipientName, string pgaGain = null, string temperatureRecipientName = null);
        Task AcquireInitialCmvData();
        Task AcquireCmvData(string t = null, string p = null);
        Task ApplyAfeGainCheckSetting();
        Task<string> WriteShadow();
        Task<string> WriteShadow(int offset, int count);
        Task CopyShadowToNVM();
        Task CopyNVMToShadow();
        Task Calibrate(string calibrationType);
        Task<int> ReadAnalog();
        Task<int> ReadAnalog(string metadata);
        Task SetDAC(int valueToSet);
        Task SwitchAnalog(bool isAnalog);
        Task SaveDump(string path, string memoryType);
        Task<string> LoadDump(string path);

        string PartNumber { get; }
        string HardwareRevision { get; }
    }
}
