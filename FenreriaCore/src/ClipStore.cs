using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Fenreria.Core;

public sealed record ClipFile(string Path, string Game, DateTime Time, long Bytes);

public static class ClipStore
{
    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "OverFPS");

    public static string Root(Settings s) =>
        s.ClipsDir.Length > 0 ? s.ClipsDir : DefaultRoot;

    // Os clipes moram em pasta chamada pelo jogo, então varrer as subpastas resolve.
    // Clipe solto na raiz ganha o rótulo "Clipes".
    public static List<ClipFile> List(string root)
    {
        var found = new List<ClipFile>();
        try
        {
            if (!Directory.Exists(root)) return found;
            foreach (var p in Directory.EnumerateFiles(root, "*.mp4", SearchOption.AllDirectories))
            {
                var fi = new FileInfo(p);
                // A clip directly in the root gets the "Clipes" label; any deeper clip is labeled
                // with its immediate parent folder name.
                var game = fi.Directory != null && !SamePath(fi.Directory.FullName, root)
                    ? fi.Directory.Name : "Clipes";
                found.Add(new ClipFile(p, game, fi.LastWriteTime, fi.Length));
            }
        }
        catch { /* pasta sumiu ou sem acesso: lista o que tiver */ }
        return found.OrderByDescending(c => c.Time).ToList();
    }

    /// <summary>
    /// Trailing backslashes are trimmed so "C:\Clips\" and "C:\Clips" compare as the same folder,
    /// ignoring case.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    // Nome de pasta sanitizado e contido. Nunca cresce: entra em caminho de apagar/abrir.
    public static string SafeName(string game)
    {
        // Invalid characters become spaces, then runs of whitespace collapse to one and trailing
        // dots are dropped, because Windows does not accept folder names ending in a dot.
        var s = new string((game ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c).ToArray());
        s = Regex.Replace(s, @"\s+", " ").Trim().TrimEnd('.');
        // At most 60 characters, trimmed again so the cut never leaves a trailing space; an empty
        // result falls back to "Clipes".
        return s.Length == 0 ? "Clipes" : (s.Length > 60 ? s[..60].Trim() : s);
    }

    public static string NewPath(string root, string game, DateTime time, string suffix = "")
    {
        var folder = SafeName(game);
        var dir = Path.Combine(root, folder);
        Directory.CreateDirectory(dir);
        var baseName = $"{folder} {time:yyyy-MM-dd HH-mm-ss}{suffix}";
        var path = Path.Combine(dir, baseName + ".mp4");
        int n = 2;
        while (File.Exists(path)) path = Path.Combine(dir, $"{baseName} ({n++}).mp4");
        return path;
    }

    // Arquivo ao lado de outro, com sufixo antes da extensão ("Jogo A 2026.mp4" -> "Jogo A 2026 edit.mp4").
    public static string Sibling(string clip, string suffix)
    {
        var dir = Path.GetDirectoryName(clip) ?? "";
        var baseName = Path.GetFileNameWithoutExtension(clip);
        var path = Path.Combine(dir, baseName + " " + suffix + ".mp4");
        int n = 2;
        while (File.Exists(path)) path = Path.Combine(dir, $"{baseName} {suffix} {n++}.mp4");
        return path;
    }
}
