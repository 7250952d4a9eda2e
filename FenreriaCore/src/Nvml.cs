using System.Runtime.InteropServices;

namespace Fenreria.Core;

/// <summary>The NVIDIA driver's own counters, read directly instead of through
/// nvidia-smi. Every call is optional: a failure at any step means this source
/// is not available, and the caller falls back to another one.</summary>
public static class Nvml
{
    [DllImport("nvml.dll", EntryPoint = "nvmlInit_v2")] private static extern int Init();
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetHandleByIndex_v2")] private static extern int GetHandle(uint index, out nint device);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetUtilizationRates")] private static extern int GetUtil(nint device, out Util util);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetTemperature")] private static extern int GetTemp(nint device, int sensor, out uint temp);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetMemoryInfo")] private static extern int GetMem(nint device, out Mem mem);

    private struct Util { public uint Gpu, Memory; }
    private struct Mem { public ulong Total, Free, Used; }

    /// <summary>
    /// Zero means no device was opened, and Read refuses to run until TryInit succeeds.
    /// </summary>
    private static nint _device;

    /// <summary>True when the library loads, the first device opens and a first
    /// reading comes back.</summary>
    public static bool TryInit()
    {
        try
        {
            // Requires a full first reading as well as a handle, so a driver that loads but cannot
            // report is never chosen over nvidia-smi.
            return Init() == 0 && GetHandle(0, out _device) == 0 && Read(out _, out _, out _, out _);
        }
        catch { return false; }
    }

    /// <summary>Returns false when the driver does not answer, so the caller can
    /// fall back to another source instead of showing zeros. Load is 0-100,
    /// temperature in Celsius, and VRAM in MB.</summary>
    public static bool Read(out double gpu, out double temp, out double vramUsedMb, out double vramTotalMb)
    {
        // Every out value is zeroed before the early returns, because C# requires each to be
        // assigned on all paths.
        gpu = temp = vramUsedMb = vramTotalMb = 0;
        if (_device == 0) return false;
        if (GetUtil(_device, out var u) != 0) return false;
        // Sensor 0 is the GPU core temperature sensor.
        if (GetTemp(_device, 0, out var t) != 0) return false;
        if (GetMem(_device, out var m) != 0) return false;
        gpu = u.Gpu;
        temp = t;
        // NVML reports memory in bytes. Dividing by 1048576 gives MB, so 8589934592 bytes is 8192
        // MB.
        vramUsedMb = m.Used / 1048576.0;
        vramTotalMb = m.Total / 1048576.0;
        return true;
    }
}
