/*
 * Collects startup entries from three Run keys and the two startup folders into one shared list,
 * and tags each with whether Windows will run it by reading its value under the matching
 * StartupApproved key. Each source is read inside its own try, so an unreadable hive or folder
 * only drops that source's entries. ToggleTweak does not write anything itself: it returns a Tweak
 * whose single binary RegOp sets the approved marker.
 */
using System.IO;
using Microsoft.Win32;

namespace Fenreria.Core;

public static class StartupManager
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The trailing backslash lets "Run", "Run32" or "StartupFolder" be appended directly to form
    /// the approved key path.
    /// </summary>
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    public static List<StartupItem> List()
    {
        var list = new List<StartupItem>();
        FromRun(list, RegHive.HKCU, Run, "Run", "Registro (seu usuário)");
        // This app's own entry is shown too: turning it off here is exactly how it
        // stops launching at sign-in.
        FromRun(list, RegHive.HKLM, Run, "Run", "Registro (todos os usuários)");
        FromRun(list, RegHive.HKLM, Run32, "Run32", "Registro (todos os usuários, 32 bits)");
        FromFolder(list, RegHive.HKCU, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Pasta Inicializar (seu usuário)");
        FromFolder(list, RegHive.HKLM, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Pasta Inicializar (todos os usuários)");
        // Sorting ignores case under the current culture; the same name from two sources stays as
        // two entries.
        return list.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static void FromRun(List<StartupItem> list, RegHive hive, string path, string approved, string source)
    {
        try
        {
            using var root = Reg.Base(hive);
            using var k = root.OpenSubKey(path);
            if (k is null) return;
            foreach (var name in k.GetValueNames())
            {
                // An empty value name is the key's default value, not a startup entry.
                if (name.Length == 0) continue;
                list.Add(new StartupItem
                {
                    Name = name,
                    Command = k.GetValue(name)?.ToString() ?? "",
                    Source = source,
                    Hive = hive,
                    ApprovedKey = Approved + approved,
                    Enabled = IsEnabled(hive, Approved + approved, name)
                });
            }
        }
        catch { /* the key may not exist or be unreadable, for one hive */ }
    }

    private static void FromFolder(List<StartupItem> list, RegHive hive, string folder, string source)
    {
        try
        {
            // A missing folder simply contributes no entries.
            if (!Directory.Exists(folder)) return;
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                var name = Path.GetFileName(file);
                // desktop.ini is the folder's own metadata file and launches nothing.
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(new StartupItem
                {
                    Name = name,
                    Command = file,
                    Source = source,
                    Hive = hive,
                    ApprovedKey = Approved + "StartupFolder",
                    Enabled = IsEnabled(hive, Approved + "StartupFolder", name)
                });
            }
        }
        catch { }
    }

    /// <summary>Whether Windows will actually run an entry. The approved value is
    /// independent of the run list, and its first byte is even when allowed.
    /// Absence means allowed.</summary>
    private static bool IsEnabled(RegHive hive, string key, string name)
    {
        var (ok, _, v) = Reg.Read(hive, key, name);
        // For example, a first byte of 0x02 reads as enabled and 0x03 as disabled; a missing,
        // non-binary or empty value also counts as enabled.
        return !ok || v is not byte[] b || b.Length == 0 || b[0] % 2 == 0;
    }

    /// <summary>Enable/disable by writing the standard StartupApproved marker.
    /// Reversible: this never deletes the original command.</summary>
    public static Tweak ToggleTweak(StartupItem item, bool enable)
    {
        // Byte 0 holds the flag; when disabling, bytes 4 to 11 receive the current UTC FILETIME,
        // and when enabling they stay zero.
        var data = new byte[12];
        data[0] = enable ? (byte)0x02 : (byte)0x03;
        if (!enable)
            BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
        return new Tweak
        {
            Id = $"startup:{item.Hive}:{item.Name}",
            Title = (enable ? "Ligado na inicialização: " : "Desligado na inicialização: ") + item.Name,
            Group = "Inicialização",
            Ops = [new RegOp(item.Hive, item.ApprovedKey, item.Name, RegistryValueKind.Binary, data, null)]
        };
    }
}
