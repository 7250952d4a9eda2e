using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Fenreria.Core;

/// <summary>Uma tela ligada: dispositivo (\\.\DISPLAY1), nome, resolução atual, taxa atual e a maior taxa nessa resolução.</summary>
public sealed record Display(string Device, string Name, int Width, int Height, int Hz, int MaxHz);

/// <summary>Telas ligadas ao Windows e a taxa de atualização de cada uma (user32).</summary>
public static class Displays
{
    const int CurrentSettings = -1, AttachedToDesktop = 0x1, DisplayFrequency = 0x400000, UpdateRegistry = 0x1;

    public static List<Display> List()
    {
        var list = new List<Display>();
        for (uint i = 0; ; i++)
        {
            var dev = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            if (!EnumDisplayDevices(null, i, ref dev, 0)) break;
            if ((dev.StateFlags & AttachedToDesktop) == 0) continue;
            var cur = NewMode();
            if (!EnumDisplaySettings(dev.DeviceName, CurrentSettings, ref cur)) continue;
            // The highest rate the driver offers at the resolution in use.
            int max = cur.DisplayFrequency;
            var m = NewMode();
            for (int n = 0; EnumDisplaySettings(dev.DeviceName, n, ref m); n++)
                if (m.PelsWidth == cur.PelsWidth && m.PelsHeight == cur.PelsHeight) max = Math.Max(max, m.DisplayFrequency);
            var mon = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            string name = EnumDisplayDevices(dev.DeviceName, 0, ref mon, 0) ? mon.DeviceString : dev.DeviceString;
            list.Add(new Display(dev.DeviceName, name, cur.PelsWidth, cur.PelsHeight, cur.DisplayFrequency, max));
        }
        return list;
    }

    /// <summary>Changes only the refresh rate of one display, keeping its resolution; true when the driver accepts it.</summary>
    public static bool SetHz(string device, int hz)
    {
        var mode = NewMode();
        if (!EnumDisplaySettings(device, CurrentSettings, ref mode)) return false;
        mode.DisplayFrequency = hz;
        mode.Fields = DisplayFrequency;
        return ChangeDisplaySettingsEx(device, ref mode, 0, UpdateRegistry, 0) == 0;
    }

    /// <summary>
    /// The monitor's own name from its EDID (the 0xFC descriptor), read from the registry entry of
    /// the monitor attached to the device; "" when there is none.
    /// </summary>
    public static string EdidName(string device)
    {
        try
        {
            var mon = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            if (!EnumDisplayDevices(device, 0, ref mon, 0)) return "";
            // DeviceID looks like MONITOR\GSM5B7F\{4d36e96e-...}\0001: model, then the driver key.
            var parts = mon.DeviceID.Split('\\');
            if (parts.Length < 4) return "";
            string driver = parts[2] + "\\" + parts[3];
            using var model = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\DISPLAY\" + parts[1]);
            if (model is null) return "";
            foreach (var inst in model.GetSubKeyNames())
            {
                using var k = model.OpenSubKey(inst);
                if (!string.Equals(k?.GetValue("Driver") as string, driver, StringComparison.OrdinalIgnoreCase)) continue;
                using var p = k!.OpenSubKey("Device Parameters");
                if (p?.GetValue("EDID") is not byte[] edid || edid.Length < 128) return "";
                // Four 18-byte descriptors start at byte 54; a name one begins 00 00 00 FC 00.
                for (int d = 54; d <= 108; d += 18)
                    if (edid[d] == 0 && edid[d + 1] == 0 && edid[d + 3] == 0xFC)
                        return new string(edid.Skip(d + 5).Take(13).TakeWhile(b => b != 0x0A).Select(b => (char)b).ToArray()).Trim();
                return "";
            }
        }
        catch { }
        return "";
    }

    static DevMode NewMode() => new() { Size = (short)Marshal.SizeOf<DevMode>() };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public int IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice info, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string device, int mode, ref DevMode devMode);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int ChangeDisplaySettingsEx(string device, ref DevMode devMode, nint hwnd, int flags, nint param);
}
