using System.Text.Json;
using Microsoft.Win32;

namespace Fenreria.Core;

/// <summary>Foto de um valor antes de mexer, para poder desfazer.</summary>
public sealed class RegSnap
{
    /// <summary>
    /// Stored as the RegHive name text; Restore parses it back with Enum.Parse, so renaming enum
    /// members breaks saved snapshots.
    /// </summary>
    public string Hive { get; set; } = "HKCU";
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public bool ValueExisted { get; set; }
    /// <summary>
    /// Only meaningful when ValueExisted; otherwise Kind and Data stay at their defaults.
    /// </summary>
    public int Kind { get; set; }
    public string? Data { get; set; }
    /// <summary>Quando a chave não existia, fica a primeira chave que a gente criou —
    /// ao desfazer, a gente apaga esse ramo se ele tiver ficado vazio.</summary>
    public string? CreatedFrom { get; set; }
}

/// <summary>Leitura e escrita do registro do Windows.</summary>
public static class Reg
{
    /// <summary>
    /// Always the 64-bit view, so a 32-bit process still reads and writes the same keys as 64-bit
    /// programs.
    /// </summary>
    public static RegistryKey Base(RegHive h) => RegistryKey.OpenBaseKey(
        h == RegHive.HKLM ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
        RegistryView.Registry64);

    public static (bool Exists, RegistryValueKind Kind, object? Value) Read(RegHive h, string path, string name)
    {
        using var b = Base(h);
        using var k = b.OpenSubKey(path, false);
        if (k == null) return (false, RegistryValueKind.None, null);
        // Expand strings are kept unexpanded so a restore writes back the original %VAR% text, not
        // the expanded path.
        var v = k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (v == null) return (false, RegistryValueKind.None, null);
        return (true, k.GetValueKind(name), v);
    }

    /// <summary>Diz se uma chave existe, sem tocar nos valores dela.</summary>
    public static bool KeyExists(RegHive h, string path)
    {
        using var b = Base(h);
        using var k = b.OpenSubKey(path, false);
        return k != null;
    }

    public static void Write(RegHive h, string path, string name, RegistryValueKind kind, object value)
    {
        using var b = Base(h);
        // CreateSubKey also creates every missing parent key; Snapshot's CreatedFrom is what lets
        // Restore remove them again.
        using var k = b.CreateSubKey(path, true) ?? throw new IOException($"Não foi possível abrir a chave {path}");
        k.SetValue(name, value, kind);
    }

    public static void DeleteValue(RegHive h, string path, string name)
    {
        using var b = Base(h);
        using var k = b.OpenSubKey(path, true);
        if (k == null) return;
        k.DeleteValue(name, false);
    }

    public static RegSnap Snapshot(RegHive h, string path, string name)
    {
        var s = new RegSnap { Hive = h.ToString(), Path = path, Name = name };
        // Descobre até onde a chave existe, para apagar de novo se ela for criada sem valor relevante.
        using (var b = Base(h))
        {
            var acc = "";
            // Walks from the root down; the first missing segment is recorded, e.g. for A\B\C with
            // only A present, CreatedFrom is A\B.
            foreach (var part in path.Split('\\'))
            {
                acc = acc.Length == 0 ? part : acc + "\\" + part;
                using var k = b.OpenSubKey(acc, false);
                if (k == null) { s.CreatedFrom = acc; break; }
            }
        }
        // Read must come after the walk but before any write, since the snapshot has to reflect
        // the state before the tweak.
        var (ex, kind, val) = Read(h, path, name);
        s.ValueExisted = ex;
        if (ex) { s.Kind = (int)kind; s.Data = Encode(kind, val!); }
        return s;
    }

    public static void Restore(RegSnap s)
    {
        var h = Enum.Parse<RegHive>(s.Hive);
        using var b = Base(h);
        if (s.ValueExisted)
        {
            var kind = (RegistryValueKind)s.Kind;
            using var k = b.CreateSubKey(s.Path, true) ?? throw new IOException($"Não foi possível abrir a chave {s.Path}");
            // A restore rewrites the old value with its original kind, even if the tweak changed
            // the kind.
            k.SetValue(s.Name, Decode(kind, s.Data ?? ""), kind);
        }
        else
        {
            // O valor não existia antes: tirar o que a gente colocou.
            using (var k = b.OpenSubKey(s.Path, true))
                k?.DeleteValue(s.Name, false);

            // E a chave, se a gente criou ela junto e ela ficou vazia.
            if (s.CreatedFrom != null) PruneEmpty(b, s.Path, s.CreatedFrom);
        }
    }

    /// <summary>Apaga cada chave vazia do caminho (do mais fundo para o mais raso),
    /// até chegar na primeira chave que a gente criou.</summary>
    static void PruneEmpty(RegistryKey b, string path, string stopAt)
    {
        var acc = path;
        // Stops once the path gets shorter than the first created key, so keys that already
        // existed are never removed.
        while (acc.Length >= stopAt.Length)
        {
            using (var k = b.OpenSubKey(acc, false))
            {
                // A value or subkey added by something else keeps the key and all its parents.
                if (k != null && (k.ValueCount > 0 || k.SubKeyCount > 0)) break; // não está mais vazia
            }
            b.DeleteSubKey(acc, false);
            // Case-insensitive like registry paths, so a casing difference between path and stopAt
            // still ends the loop.
            if (acc.Equals(stopAt, StringComparison.OrdinalIgnoreCase)) break;
            var i = acc.LastIndexOf('\\');
            if (i < 0) break;
            acc = acc[..i];
        }
    }

    // ---- codificação ----

    public static string Encode(RegistryValueKind kind, object v) => kind switch
    {
        RegistryValueKind.DWord => Convert.ToInt32(v).ToString(),
        RegistryValueKind.QWord => Convert.ToInt64(v).ToString(),
        RegistryValueKind.MultiString => JsonSerializer.Serialize((string[])v),
        RegistryValueKind.String or RegistryValueKind.ExpandString => (string)v,
        _ => v is byte[] b ? Convert.ToBase64String(b) : v.ToString() ?? "",
    };

    /// <summary>
    /// Must mirror Encode for each kind; changing one format without the other makes old snapshots
    /// unreadable.
    /// </summary>
    public static object Decode(RegistryValueKind kind, string data) => kind switch
    {
        RegistryValueKind.DWord => int.Parse(data),
        RegistryValueKind.QWord => long.Parse(data),
        RegistryValueKind.MultiString => JsonSerializer.Deserialize<string[]>(data) ?? Array.Empty<string>(),
        RegistryValueKind.String or RegistryValueKind.ExpandString => data,
        _ => Convert.FromBase64String(data),
    };

    /// <summary>Compara valor corrente com o aplicado, do jeito certo por tipo.</summary>
    public static bool Same(object? a, object? b)
    {
        // Two nulls count as equal; null against any value does not.
        if (a == null || b == null) return a == null && b == null;
        if (a is byte[] x && b is byte[] y) return x.AsSpan().SequenceEqual(y);
        if (a is string[] sa && b is string[] sb) return sa.AsSpan().SequenceEqual(sb);
        // String values compare ignoring case, so a value differing only in case counts as already
        // applied.
        if (a is string s1 && b is string s2) return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
        // Mixed numeric types compare by value, e.g. an int 1 read from the registry equals a long
        // 1 from a tweak.
        if (IsNum(a) && IsNum(b)) return Convert.ToInt64(a) == Convert.ToInt64(b);
        return a.Equals(b);
    }

    static bool IsNum(object o) => o is int or long or uint or ulong or short or byte;
}
