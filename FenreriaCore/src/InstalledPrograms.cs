/*
 * Detects which catalog apps are already on the machine without calling winget. Scan lists every
 * DisplayName under the Uninstall key in three registry views. Find checks one catalog id against
 * that list by name pattern, then against Store package folders, then, for DirectX only, against
 * system DLLs. Detect runs a single scan and resolves the whole catalog against it.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Fenreria.Core;

/// <summary>
/// Icon holds a file path from DisplayIcon that existed when scanned, or an empty string.
/// </summary>
public sealed record InstalledProgram(string Name, string Icon);

public static class InstalledPrograms
{

    /// <summary>Como achar cada app fora do winget (exe antigo ou pacote da Microsoft Store).</summary>
    static readonly Dictionary<string, string> Names = new()
    {
        ["Valve.Steam"] = "^Steam$",
        ["EpicGames.EpicGamesLauncher"] = "^Epic Games Launcher",
        ["ElectronicArts.EADesktop"] = "^EA app$",
        ["Ubisoft.Connect"] = "^Ubisoft Connect",
        ["GOG.Galaxy"] = "^GOG GALAXY",
        ["Discord.Discord"] = "^Discord$",
        ["OBSProject.OBSStudio"] = "^OBS Studio",
        ["Spotify.Spotify"] = "^Spotify$",
        ["Guru3D.Afterburner"] = "^MSI Afterburner",
        ["REALiX.HWiNFO"] = "^HWiNFO",
        ["CPUID.CPU-Z"] = "^(CPUID )?CPU-Z",
        ["CrystalDewWorld.CrystalDiskInfo"] = "^CrystalDiskInfo",
        ["Microsoft.VCRedist.2015+.x64"] = @"^Microsoft Visual C\+\+ (2015-20\d\d|v14) Redistributable \(x64\)", // winget liga v14; o REDIST instala 2022
        ["7zip.7zip"] = "^7-Zip",
        ["VideoLAN.VLC"] = "^VLC media player",
        ["Notepad++.Notepad++"] = @"^Notepad\+\+",
        ["Microsoft.PowerToys"] = "^PowerToys",
        ["voidtools.Everything"] = @"^Everything( \d|$)",
        ["Google.Chrome"] = "^Google Chrome$",
        ["Mozilla.Firefox"] = "^Mozilla Firefox",
        ["Brave.Brave"] = "^Brave$",
    };

    /// <summary>
    /// Wildcard patterns for Directory.EnumerateDirectories under the per-user Packages folder; the
    /// trailing '*' matches anything after the package name.
    /// </summary>
    static readonly Dictionary<string, string> StoreFolders = new()
    {
        ["Spotify.Spotify"] = "SpotifyAB.SpotifyMusic_*",
        ["Microsoft.PowerToys"] = "Microsoft.PowerToys_*",
    };

    /// <summary>Programas instalados (HKLM x64/x32 + HKCU).</summary>
    public static List<InstalledProgram> Scan()
    {
        var found = new List<InstalledProgram>();
        // Both the 64-bit and 32-bit views of HKLM are read, plus HKCU. Results are not
        // deduplicated, so a program registered in more than one place is listed more than once.
        var hives = new (RegistryHive Hive, RegistryView View)[] {
            (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32), (RegistryHive.CurrentUser, RegistryView.Default)};
        foreach (var (hive, view) in hives)
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var sub = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (sub is null) continue;
                foreach (var name in sub.GetSubKeyNames())
                {
                    // Errors are swallowed per entry and per hive, so an unreadable key or hive
                    // only drops its own entries.
                    try
                    {
                        using var k = sub.OpenSubKey(name);
                        var dn = k?.GetValue("DisplayName") as string;
                        if (string.IsNullOrWhiteSpace(dn)) continue;
                        found.Add(new InstalledProgram(dn.Trim(), IconFile(k!.GetValue("DisplayIcon") as string)));
                    }
                    catch { }
                }
            }
            catch { }
        }
        return found;
    }

    static string IconFile(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var p = value.Trim();
        // "C:\app\x.exe,0" — a última vírgula separa o índice do recurso
        int comma = p.LastIndexOf(',');
        // A trailing resource index is removed only when the comma is past position 2 and the text
        // after it parses as an integer. For example, "C:\app\x.exe",-101 becomes C:\app\x.exe
        // once the quotes are trimmed on the next line.
        if (comma > 2 && int.TryParse(p[(comma + 1)..].Trim(), out _)) p = p[..comma];
        p = Environment.ExpandEnvironmentVariables(p.Trim().Trim('"'));
        return File.Exists(p) ? p : "";
    }

    /// <summary>Localiza um app do catálogo na varredura do Windows.</summary>
    public static InstalledProgram? Find(string id, IReadOnlyList<InstalledProgram> scan)
    {
        if (Names.TryGetValue(id, out var pattern))
        {
            // Returns the first match in scan order (HKLM 64-bit, then HKLM 32-bit, then HKCU),
            // ignoring case. An anchored pattern such as ^Steam$ rejects names that only begin
            // with Steam.
            var hit = scan.FirstOrDefault(p => Regex.IsMatch(p.Name, pattern, RegexOptions.IgnoreCase));
            if (hit is not null) return hit;
        }
        if (StoreFolders.TryGetValue(id, out var folder))
        {
            try
            {
                var packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
                // Any matching folder counts as installed; the result uses the id as its name and
                // has no icon.
                if (Directory.Exists(packages) && Directory.EnumerateDirectories(packages, folder).Any())
                    return new InstalledProgram(id, "");
            }
            catch { }
        }
        if (id == "Microsoft.DirectX")
        {
            // o DirectX de jun/2010 não deixa entrada no registro; acha-se pelas DLLs d3dx na pasta do sistema
            var system = Environment.SystemDirectory;
            // Both DLLs must be present; if only one exists, the method falls through to null.
            if (File.Exists(Path.Combine(system, "d3dx9_43.dll")) && File.Exists(Path.Combine(system, "d3dx11_43.dll")))
                return new InstalledProgram("DirectX (jun. 2010)", "");
        }
        return null;
    }

    public static Dictionary<string, InstalledProgram?> Detect()
    {
        var scan = Scan();
        // One scan serves every lookup, and apps with no match map to null.
        return AppInstaller.Catalog.ToDictionary(a => a.Id, a => Find(a.Id, scan));
    }

    /// <summary>
    /// Mirrors the three branches of Find, so a new rule in Find needs a matching check here.
    /// </summary>
    public static bool HasRule(string id) => Names.ContainsKey(id) || StoreFolders.ContainsKey(id) || id == "Microsoft.DirectX";
}
