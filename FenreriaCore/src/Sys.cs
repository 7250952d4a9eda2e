using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Fenreria.Core;

/// <summary>Chamadas diretas ao Windows: administrador, bateria, memória, tempos de CPU, lixeira e janela em foco.</summary>
public static class Sys
{
    public static bool IsAdmin()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>True on a notebook: BatteryFlag 128 is "no system battery" and 255 "unknown".</summary>
    public static bool HasBattery() => GetSystemPowerStatus(out var s) && s.BatteryFlag != 128 && s.BatteryFlag != 255;

    /// <summary>Physical memory in bytes: the total and what is free now.</summary>
    public static (ulong total, ulong avail) Memory()
    {
        var m = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref m) ? (m.TotalPhys, m.AvailPhys) : (0, 0);
    }

    /// <summary>Idle, kernel and user time of all cores since boot, in 100 ns units; kernel includes idle.</summary>
    public static bool SystemTimes(out long idle, out long kernel, out long user) => GetSystemTimes(out idle, out kernel, out user);

    public static (long Bytes, long Items) RecycleBinSize()
    {
        var q = new RecycleBinInfo { Size = Marshal.SizeOf<RecycleBinInfo>() };
        return SHQueryRecycleBin(null, ref q) == 0 ? (q.Bytes, q.Items) : (0, 0);
    }

    /// <summary>Empties every drive's recycle bin without confirmation, progress or sound.</summary>
    public static bool EmptyRecycleBin() => SHEmptyRecycleBin(0, null, 0x1 | 0x2 | 0x4) == 0;

    /// <summary>Process id of the window in the foreground, 0 when there is none.</summary>
    public static int ForegroundPid()
    {
        nint hwnd = GetForegroundWindow();
        if (hwnd == 0) return 0;
        GetWindowThreadProcessId(hwnd, out uint pid);
        return (int)pid;
    }

    /// <summary>Full path of a process's executable, "" when it is gone or protected.</summary>
    public static string ProcessPath(int pid)
    {
        nint h = OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, (uint)pid);
        if (h == 0) return "";
        try
        {
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : "";
        }
        finally { CloseHandle(h); }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PowerStatus { public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag; public int BatteryLifeTime, BatteryFullLifeTime; }

    [StructLayout(LayoutKind.Sequential)]
    struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct RecycleBinInfo { public int Size; public long Bytes, Items; }

    [DllImport("kernel32.dll")] static extern bool GetSystemPowerStatus(out PowerStatus status);
    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);
    [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("kernel32.dll")] static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(nint process, int flags, StringBuilder name, ref int size);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHQueryRecycleBin(string? root, ref RecycleBinInfo info);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHEmptyRecycleBin(nint hwnd, string? root, uint flags);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
}
