using System.IO;
using Microsoft.Win32;

namespace Fenreria.Core;

/// <summary>What this entry is and whether turning it off is safe.</summary>
public sealed record StartupInfo(string Friendly, string Publisher, string ExePath, StartupAdvice Advice, string Why);

/// <summary>
/// Classifies a startup entry by substring matching against fixed word lists. The lists are checked
/// in a fixed order, so an entry matching several lists gets the advice of the first one.
/// </summary>
public static class StartupGuide
{
    /// <summary>Works out, from the launch command and the file itself, what a
    /// startup entry is and whether it is safe to switch off. Matches on the key
    /// name, file name and product name rather than on what the file does.</summary>
    public static StartupInfo Describe(StartupItem item)
    {
        // Entries with no readable program still get a name and advice. In that case the exe is
        // empty or the raw command, and the version lookup below is skipped.
        var exe = ExeOf(item.Command);
        var friendly = "";
        var publisher = "";
        try
        {
            // Only existing .exe files are opened for a version block, so shortcuts, scripts and
            // unresolved commands keep the registry name.
            if (exe.Length > 0 && File.Exists(exe) && exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
                friendly = (v.FileDescription ?? "").Trim();
                // Some programs leave the description empty but fill in the product name.
                if (friendly.Length == 0) friendly = (v.ProductName ?? "").Trim();
                publisher = (v.CompanyName ?? "").Trim();
            }
        }
        catch { /* a locked or protected file just has no version block */ }

        // A missing or overlong description falls back to the entry name. The ".x" suffix is there
        // so GetFileNameWithoutExtension strips that dummy extension instead of cutting a dotted
        // name like "battle.net". A ".lnk" name loses its real extension.
        if (friendly.Length == 0 || friendly.Length > 60)
            friendly = Path.GetFileNameWithoutExtension(item.Name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? item.Name : item.Name + ".x");

        // The key name, the file name and the friendly name are joined and lowercased so that one
        // lowercase word list matches all three. The words are matched as substrings, so a short
        // word such as "edge" or "logi" also matches longer names that contain it.
        var hay = (item.Name + " " + Path.GetFileName(exe) + " " + friendly).ToLowerInvariant();
        bool Has(string[] words) => words.Any(hay.Contains);

        StartupAdvice advice;
        string why;
        // The system list is checked first, so an entry matching both a system word and an
        // everyday-app word is kept on. Sync comes before Disable, so a cloud client is never
        // flagged as safe to switch off just because it also matches a Disable word.
        if (Has(SystemParts)) { advice = StartupAdvice.Keep; why = WhySystem; }
        else if (Has(Sync)) { advice = StartupAdvice.YourCall; why = WhySync; }
        else if (Has(Disable)) { advice = StartupAdvice.CanDisable; why = WhyDisable; }
        else if (Has(Device)) { advice = StartupAdvice.YourCall; why = WhyDevice; }
        else { advice = StartupAdvice.YourCall; why = WhyUnknown; }

        return new StartupInfo(friendly, publisher, exe, advice, why);
    }

    /// <summary>The file a command launches, without its arguments. Returns the
    /// command itself when nothing that looks like a program is found.</summary>
    public static string ExeOf(string command)
    {
        // Environment variables are expanded first, so a command like %ProgramFiles%\...\app.exe
        // resolves to a real path for File.Exists.
        var s = Environment.ExpandEnvironmentVariables(command ?? "").Trim();
        if (s.Length == 0) return "";
        if (s[0] == '"')
        {
            var end = s.IndexOf('"', 1);
            // With no closing quote, or an empty pair (""), the quotes are stripped from the whole
            // string instead.
            return end > 1 ? s.Substring(1, end - 1) : s.Trim('"');
        }
        var i = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // An unquoted path is cut just after the first ".exe", so "C:\A\b.exe --min" gives
        // "C:\A\b.exe". A path with ".exe" inside a folder name is cut early. Index 0 is treated
        // as not found.
        return i > 0 ? s.Substring(0, i + 4) : s;
    }

    private const string WhyDisable = "Abre sozinho só para ficar pronto mais rápido. Desligado, continua instalado e abre quando você quiser.";
    private const string WhySystem = "Faz parte do som, do vídeo ou da segurança do PC.";
    private const string WhyDevice = "Controla luzes, botões ou perfis de um acessório. Desligado, o acessório fica no padrão até você abrir o programa.";
    private const string WhySync = "Sincroniza arquivos com a nuvem. Desligado, só sincroniza quando você abrir o programa.";
    private const string WhyUnknown = "Programa que este app não conhece. Se você não usa todo dia, pode desligar: ele continua instalado.";

    // Things that run the hardware or the defaults of everyday use. Switching
    // these off is how a PC ends up with no sound, no GPU tuning or no antivirus.
    private static readonly string[] SystemParts = new[]
    {
        "securityhealth", "rtkaud", "rtkngui", "rthdvcpl", "realtek", "nahimic", "dolby", "waves",
        "nvidia", "nvbackend", "nvcpl", "radeon", "amdrsserv", "igfx", "intelgraphics",
        "syntp", "synaptics", "etdctrl",
        "avast", "avgui", "kaspersky", "egui", "eset", "bitdefender", "bdagent", "mcafee", "norton",
        "malwarebytes", "msmpeng", "windowsdefender"
    };
    private static readonly string[] Device = new[]
    {
        "lghub", "logi", "razer", "icue", "corsair", "steelseries", "armoury", "armourycrate",
        "msi center", "msicenter", "gigabyte", "aorus", "rgbfusion", "l-connect", "lconnect",
        "signalrgb", "openrgb", "ngenuity", "hyperx", "redragon", "nzxt", "wallpaper", "rk pase", "polychrome"
    };
    private static readonly string[] Sync = new[] { "dropbox", "googledrivefs", "google drive", "megasync", "icloud", "nextcloud" };
    private static readonly string[] Disable = new[]
    {
        "discord", "steam", "epicgames", "spotify", "teams", "onedrive", "microsoft.lists", "chrome", "msedge", "edge",
        "opera", "brave", "firefox", "docker", "whatsapp", "telegram", "skype",
        // peers and downloaders
        "utorrent", "bittorrent", "qbittorrent",
        "riotclient", "galaxyclient", "battle.net", "eadesktop", "ealauncher", "ubisoft",
        // everyday apps
        "zoom", "slack", "notion", "ccleaner", "adobe", "acrotray", "creative cloud", "jusched", "java", "itunes",
        "googleupdate", "copilot", "cortana", "overwolf", "medal", "capcut", "xbox", "gamebar",
        // phone and remote helpers
        "phonelink", "yourphone", "anydesk", "teamviewer",
        "figma", "canva", "claude", "chatgpt", "streamlabs", "parsec", "hamachi", "nordvpn", "expressvpn", "viber", "wechat", "trello"
    };
}
