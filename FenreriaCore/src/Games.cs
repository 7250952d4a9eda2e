/*
 * Finds installed Steam and Epic games from the registry and launcher manifest files, with no
 * network access, and turns each one into launchable entries and per-game tweak descriptions.
 * Detect merges both sources, keeps the first entry for each Id and sorts the result by name. The
 * tweak builders (Tweaks, NvTweaks, NvFluid) key everything on Game.Exe, so it should already be
 * filled, for example with FindExe on the install folder. Launch prefers the store URI and falls
 * back to the executable.
 */
using System.Text.Json;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;
namespace Fenreria.Core;

public static class Games
{
    /// <summary>
    /// Each source runs in its own try, so a failure in one (say, no Epic manifest folder) still
    /// returns the other source's games.
    /// </summary>
    public static List<Game> Detect()
    {
        var all = new List<Game>();
        try { all.AddRange(Steam()); } catch { }
        try { all.AddRange(Epic()); } catch { }
        // Duplicate Ids keep the first occurrence, and Steam games are added before Epic ones. The
        // sort is culture-aware and ignores case.
        return all.GroupBy(g => g.Id).Select(g => g.First()).OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Arquivo de capa local do jogo e seu caminho, se existir. Steam guarda o header
    /// oficial na pasta do launcher; o resto fica sob librarycache/{appid}. Sem rede.</summary>
    public static string CoverFile(Game g)
    {
        // Only Steam entries can have a cover. The "steam:" prefix is 6 characters, so "steam:730"
        // gives appid "730".
        if (!g.Id.StartsWith("steam:")) return "";
        try
        {
            string appid = g.Id[6..];
            var (ok, _, sp) = Reg.Read(RegHive.HKCU, @"Software\Valve\Steam", "SteamPath");
            if (!ok || sp is not string steam) return "";
            // SteamPath can be stored with forward slashes, so they are turned into backslashes
            // before building the cache path.
            string caches = Path.Combine(steam.Replace('/', '\\'), "appcache", "librarycache");
            string gravada = Path.Combine(caches, appid + "_header.jpg");
            // The flat {appid}_header.jpg file wins. Otherwise the per-app folder is searched
            // recursively, trying the three names in order and returning the first hit.
            if (File.Exists(gravada)) return gravada;
            string dir = Path.Combine(caches, appid);
            if (!Directory.Exists(dir)) return "";
            foreach (var nome in new[] { "library_header.jpg", "header.jpg", "library_600x900.jpg" })
                if (Directory.EnumerateFiles(dir, nome, SearchOption.AllDirectories).FirstOrDefault() is { } achado) return achado;
        }
        catch { }
        return "";
    }

    /// <summary>Steam: libraryfolders.vdf lista as bibliotecas, cada uma tem appmanifest por jogo instalado.</summary>
    static IEnumerable<Game> Steam()
    {
        // Without SteamPath no Steam library can be found, so the sequence ends empty.
        var (ok, _, sp) = Reg.Read(RegHive.HKCU, @"Software\Valve\Steam", "SteamPath");
        if (!ok || sp is not string steam) yield break;
        steam = steam.Replace('/', '\\');
        // The set ignores case, so the same folder reached through the registry, SteamPath and the
        // VDF file is scanned once.
        var libs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var (ok2, _, ip) = Reg.Read(RegHive.HKLM, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
        if (ok2 && ip is string real && Directory.Exists(real)) libs.Add(real);     // SteamPath pode desviar pra outra partição
        libs.Add(steam);
        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        // Every quoted "path" value in the VDF is taken. VDF escapes backslashes, so "D:\\\\Games"
        // in the file becomes "D:\\Games".
        if (File.Exists(vdf))
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)"""))
                libs.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
        foreach (var lib in libs)
        {
            string apps = Path.Combine(lib, "steamapps");
            if (!Directory.Exists(apps)) continue;
            foreach (var acf in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                // An unreadable manifest is skipped instead of ending the whole scan.
                string text; try { text = File.ReadAllText(acf); } catch { continue; }
                // Each key uses its first match in the file, and a missing key gives an empty
                // group value, which the length check below rejects.
                string appid = Regex.Match(text, @"""appid""\s+""(\d+)""").Groups[1].Value;
                string name = Regex.Match(text, @"""name""\s+""([^""]+)""").Groups[1].Value;
                string dir = Regex.Match(text, @"""installdir""\s+""([^""]+)""").Groups[1].Value;
                if (appid.Length == 0 || name.Length == 0 || dir.Length == 0) continue;
                // Runtime and redistributable packages also have app manifests; they are excluded
                // by name.
                if (name.Contains("Steamworks", StringComparison.OrdinalIgnoreCase)
                 || name.Contains("Redistributable", StringComparison.OrdinalIgnoreCase)
                 || name.StartsWith("Proton", StringComparison.OrdinalIgnoreCase)
                 || name.Contains("Steam Linux Runtime", StringComparison.OrdinalIgnoreCase)) continue;
                string install = Path.Combine(apps, "common", dir);
                // A manifest whose common\{installdir} folder does not exist is skipped, so only
                // games with files on disk are listed.
                if (!Directory.Exists(install)) continue;
                // CoverFile relies on this "steam:"+appid Id form.
                yield return new Game { Id = "steam:" + appid, Name = name, Source = "Steam", InstallDir = install,
                    LaunchUri = "steam://rungameid/" + appid };
            }
        }
    }

    static IEnumerable<Game> Epic()
    {
        // Epic keeps one JSON .item manifest per installed game under the common application data
        // folder.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(dir)) yield break;
        foreach (var item in Directory.EnumerateFiles(dir, "*.item"))
        {
            Game? g = null;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(item));
                var root = doc.RootElement;
                // S returns "" for a property that is missing or not a string, so the checks below
                // only need to test lengths and existence.
                string S(string n) => root.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                string nome = S("DisplayName"), loc = S("InstallLocation"), app = S("AppName");
                if (nome.Length > 0 && Directory.Exists(loc))
                    g = new Game { Id = "epic:" + app, Name = nome, Source = "Epic Games", InstallDir = loc,
                        LaunchUri = "com.epicgames.launcher://apps/" + app + "?action=launch&silent=true" };
            }
            catch { }
            // The yield sits outside the try because C# does not allow yield return inside a try
            // block that has a catch. A bad manifest leaves g null and is skipped.
            if (g != null) yield return g;
        }
    }

    /// <summary>
    /// The pattern is matched against the file name only, as a case-insensitive substring, so
    /// "GameLauncher.exe" or "MyInstaller.exe" are both excluded.
    /// </summary>
    static readonly Regex Skip = new(@"unins|crash|report|redist|setup|install|launcher|helper|easyanticheat|battleye|vc_|vcredist|dxsetup|dotnet|cef|subprocess|webview|updater|benchmark|bootstrap", RegexOptions.IgnoreCase);

    /// <summary>Maior .exe que não pareça utilitário, na pasta do jogo (até 6 níveis).</summary>
    public static string FindExe(string installDir)
    {
        try
        {
            // Reparse points are skipped so junctions and symlinks are not followed, and
            // unreadable folders are skipped instead of throwing.
            var opt = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint, MaxRecursionDepth = 6 };
            // The largest remaining executable by byte size is taken as the game. If none is
            // found, the result is "".
            return new DirectoryInfo(installDir).EnumerateFiles("*.exe", opt)
                .Where(f => !Skip.IsMatch(f.Name))
                .OrderByDescending(f => f.Length).Select(f => f.FullName).FirstOrDefault() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>Tweaks de registro por jogo: GPU alta performance, CPU alta prioridade, FSO.</summary>
    public static (Tweak, Tweak, Tweak) Tweaks(Game g)
    {
        // The full path is the value name for the GPU and compatibility-layer entries, while the
        // Image File Execution Options key uses only the file name.
        string exe = g.Exe;
        string name = Path.GetFileName(exe);

        var (okP, _, dp) = Reg.Read(RegHive.HKCU, @"Software\Microsoft\DirectX\UserGpuPreferences", exe);
        string atual = okP && dp is string s ? s : "";
        // Other settings in the existing GPU preference string are kept. For example,
        // "SwapEffectUpgradeEnable=1;GpuPreference=1;" gives novo
        // "SwapEffectUpgradeEnable=1;GpuPreference=2;" and voltar "SwapEffectUpgradeEnable=1;".
        // When nothing else was present, voltar is null.
        var partes = atual.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => !p.StartsWith("GpuPreference=", StringComparison.OrdinalIgnoreCase)).ToList();
        string novo = string.Concat(partes.Append("GpuPreference=2").Select(p => p + ";"));
        string? voltar = partes.Count == 0 ? null : string.Concat(partes.Select(p => p + ";"));

        // Ids are built from the lower-cased executable path plus a suffix, so they stay the same
        // for a path that differs only in case.
        var gpu = new Tweak { Id = "game:" + exe.ToLowerInvariant() + ":gpu", Group = "Jogos", Title = "GPU de alto desempenho: " + g.Name,
            Ops = new[] { new RegOp(RegHive.HKCU, @"Software\Microsoft\DirectX\UserGpuPreferences", exe, RegistryValueKind.String, novo, voltar) } };
        var cpu = new Tweak { Id = "game:" + exe.ToLowerInvariant() + ":prio", Group = "Jogos", Title = "Prioridade alta de CPU: " + g.Name,
            Ops = new[] { new RegOp(RegHive.HKLM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + name + @"\PerfOptions",
                "CpuPriorityClass", RegistryValueKind.DWord, 3, null) } };
        var fso = new Tweak { Id = "game:" + exe.ToLowerInvariant() + ":fso", Group = "Jogos", Title = "Tela cheia exclusiva: " + g.Name,
            Ops = new[] { new RegOp(RegHive.HKCU, @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers",
                exe, RegistryValueKind.String, "~ DISABLEDXMAXIMIZEDWINDOWEDMODE", null) } };
        return (gpu, cpu, fso);
    }

    // Perfil do jogo no driver NVIDIA (DRS): desempenho máximo e fila de 1 quadro.
    public static (Tweak? Power, Tweak? Queue)? NvTweaks(Game g)
    {
        // Returns null as a whole when the NVIDIA profile API is unavailable or no executable is
        // known. Otherwise both tweaks are built.
        if (!NvProfile.Available || g.Exe.Length == 0) return null;
        string id = "game:" + g.Exe.ToLowerInvariant();
        var power = new Tweak { Id = id + ":nvpower", Group = "Jogos",
            Title = "NVIDIA: desempenho máximo em " + g.Name,
            Ops = new Op[] { new NvOp(g.Exe, g.Name, NvProfile.PowerMode, NvProfile.PowerMaxPerformance) } };
        var queue = new Tweak { Id = id + ":nvqueue", Group = "Jogos",
            Title = "NVIDIA: fila de 1 quadro em " + g.Name,
            Ops = new Op[] { new NvOp(g.Exe, g.Name, NvProfile.PreRenderLimit, 1) } };
        return (power, queue);
    }

    /// <summary>
    /// Matches "RTX 4090", "RTX5070" or "RTX 4060 Ti", but not "RTX 3080".
    /// </summary>
    public static bool SmoothMotionGpu(string gpuModel) =>
        System.Text.RegularExpressions.Regex.IsMatch(gpuModel, @"RTX\s*[45]0\d{2}", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    public static bool SmoothMotionWritable => false;

    /// <summary>
    /// Returns the NVIDIA app path only when that file exists, otherwise "".
    /// </summary>
    public static string NvidiaApp()
    {
        string exe = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            @"NVIDIA Corporation\NVIDIA app\CEF\NVIDIA app.exe");
        return System.IO.File.Exists(exe) ? exe : "";
    }

    /// <summary>Limite de FPS 3 abaixo da taxa da tela. Abaixo de 60 Hz retorna 0 (sem limite).</summary>
    public static int CapFor(int monitorHz) => monitorHz >= 60 ? monitorHz - 3 : 0;

    /// <summary>Fluidez por perfil: geração de quadros só em RTX 40/50 e com escrita disponível.
    /// O limite de FPS é condicionado à taxa do monitor (CapFor): tela de 75 Hz pede 72,
    /// tela de 120 Hz pede 117; abaixo de 60 Hz não é oferecido.</summary>
    public static (Tweak? Smooth, Tweak? Cap)? NvFluid(Game g, string gpuModel, int monitorHz)
    {
        if (!NvProfile.Available || g.Exe.Length == 0) return null;
        string id = "game:" + g.Exe.ToLowerInvariant();
        // The frame-generation tweak is built only when SmoothMotionWritable is true and the GPU
        // model matches. Otherwise Smooth is null.
        Tweak? smooth = SmoothMotionWritable && SmoothMotionGpu(gpuModel) ? new Tweak { Id = id + ":nvsmooth", Group = "Jogos",
            Title = "NVIDIA: geração de quadros em " + g.Name,
            Cost = "Os quadros extras são criados pelo driver: a imagem fica mais fluida, mas a resposta do mouse não melhora e pode piorar um pouco. Evite em jogo competitivo (PUBG, CS2, Valorant) e use só se o jogo já passa de 50 a 60 FPS. Alguns jogos mostram borrões na interface.", Risk = Risk.Moderado,
            Ops = new Op[] { new NvOp(g.Exe, g.Name, NvProfile.SmoothMotion, 1), new NvOp(g.Exe, g.Name, NvProfile.SmoothMotionApis, 7) } } : null;
        // For example, 144 Hz gives a cap of 141 and 60 Hz gives 57. At 59 Hz CapFor returns 0, so
        // no cap tweak is offered.
        int cap = CapFor(monitorHz);
        Tweak? capTweak = cap != 0 ? new Tweak { Id = id + ":nvcap", Group = "Jogos",
            Title = $"NVIDIA: limite de {cap} FPS em " + g.Name,
            Ops = new Op[] { new NvOp(g.Exe, g.Name, NvProfile.FrameLimiter, (uint)cap) } } : null;
        return (smooth, capTweak);
    }

    /// <summary>Abre o jogo pelo launcher da loja ou, sem ele, pelo executável.</summary>
    public static bool Launch(Game g)
    {
        try
        {
            // Steam and Epic entries always carry a LaunchUri, so the executable path is used only
            // for games without one. It starts in the executable's folder so relative paths
            // resolve. True means only that starting the process did not throw.
            if (g.LaunchUri.Length > 0)
                Process.Start(new ProcessStartInfo(g.LaunchUri) { UseShellExecute = true });
            else if (File.Exists(g.Exe))
                Process.Start(new ProcessStartInfo(g.Exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(g.Exe) });
            else
                return false;
            return true;
        }
        catch { return false; }
    }
}
