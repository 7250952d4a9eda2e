/*
 * Cleaner keeps a fixed list of cleanup targets. Each target gives root folders, a file pattern, a
 * minimum age and a recursion flag, or marks itself as the recycle bin. Files turns a target into
 * a lazy stream of matching files, leaving out reparse points, unreadable entries and files newer
 * than the age cutoff. Scan adds up their sizes and Clean deletes them, then removes the
 * subfolders left empty, deepest first. The recycle bin skips the file walk and goes through Sys
 * for both size and emptying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fenreria.Core;

// Limpeza de lixo, no papel dos otimizadores antigos — só o que é seguro apagar:
// temporários, cache de shaders (o jogo recria na próxima abertura), restos de
// atualização e relatórios de erro. Nada de "otimizar memória", mágica de FPS ou
// "acelerar" rede. Cada alvo é opcional na tela, com lista do que vai sumir.
public static class Cleaner
{
    /// <summary>
    /// These properties look the folder up again on every access, so the Roots lambdas below get
    /// their paths when they are called, not when the class loads.
    /// </summary>
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Windows => Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    private static string ProgramData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    /// <summary>
    /// The recycle bin entry sets no Roots, and that is fine because Scan and Clean check
    /// IsRecycleBin before anything calls Roots.
    /// </summary>
    public static readonly IReadOnlyList<CleanTarget> Targets =
    [
        new()
        {
            Id = "user_temp",
            Title = "Arquivos temporários do usuário",
            Description = "Sobras de instaladores e programas na pasta Temp. Só arquivos com mais de 24 horas.",
            Roots = () => [Path.GetTempPath()],
            MinAge = TimeSpan.FromHours(24),
        },
        new()
        {
            Id = "win_temp",
            Title = "Arquivos temporários do Windows",
            Description = "Pasta Windows\\Temp. Só arquivos com mais de 24 horas.",
            NeedsAdmin = true,
            Roots = () => [Path.Combine(Windows, "Temp")],
            MinAge = TimeSpan.FromHours(24),
        },
        new()
        {
            Id = "shader_cache",
            Title = "Cache de shaders (DirectX, NVIDIA, AMD)",
            Description = "Resolve travadas e falhas gráficas depois de trocar de driver. Os jogos " +
                          "recriam o cache na próxima abertura (o primeiro carregamento demora mais).",
            DefaultOn = false,
            Roots = () => new[]
            {
                Path.Combine(Local, "D3DSCache"),
                Path.Combine(Local, "NVIDIA", "DXCache"),
                Path.Combine(Local, "NVIDIA", "GLCache"),
                Path.Combine(Local, "AMD", "DxCache"),
                Path.Combine(Local, "AMD", "DxcCache"),
                Path.Combine(Local, "AMD", "VkCache"),
            },
        },
        new()
        {
            Id = "wu_cache",
            Title = "Downloads antigos do Windows Update",
            Description = "Instaladores de atualizações que já foram aplicadas.",
            NeedsAdmin = true,
            Roots = () => [Path.Combine(Windows, "SoftwareDistribution", "Download")],
            MinAge = TimeSpan.FromDays(3),
        },
        new()
        {
            Id = "do_cache",
            Title = "Cache de Otimização de Entrega",
            Description = "Pedaços de atualizações guardados para compartilhar com outros PCs.",
            NeedsAdmin = true,
            Roots = () => [Path.Combine(Windows, "ServiceProfiles", "NetworkService",
                "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache")],
        },
        new()
        {
            Id = "wer",
            Title = "Relatórios de erro e despejos de memória",
            Description = "Arquivos gerados quando um programa trava.",
            Roots = () =>
            [
                Path.Combine(Local, "CrashDumps"),
                Path.Combine(Local, "Microsoft", "Windows", "WER", "ReportArchive"),
                Path.Combine(Local, "Microsoft", "Windows", "WER", "ReportQueue"),
                Path.Combine(ProgramData, "Microsoft", "Windows", "WER", "ReportArchive"),
                Path.Combine(ProgramData, "Microsoft", "Windows", "WER", "ReportQueue"),
            ],
        },
        new()
        {
            Id = "thumbs",
            Title = "Cache de miniaturas",
            Description = "Miniaturas de fotos e vídeos do Explorer. O Windows recria quando " +
                          "precisar; arquivos em uso são mantidos.",
            DefaultOn = false,
            Roots = () => [Path.Combine(Local, "Microsoft", "Windows", "Explorer")],
            Pattern = "thumbcache_*.db",
            Recurse = false,
        },
        new()
        {
            Id = "recycle",
            Title = "Lixeira",
            Description = "Esvazia a lixeira de todos os discos. Não dá para desfazer.",
            DefaultOn = false,
            IsRecycleBin = true,
        },
    ];

    /// <summary>
    /// This iterator is lazy, and each root is walked on its own, so a problem in one root leaves
    /// the others alone.
    /// </summary>
    private static IEnumerable<FileInfo> Files(CleanTarget t)
    {
        // IgnoreInaccessible skips folders that cannot be opened instead of throwing. Skipping
        // reparse points keeps the walk from following junctions or links out of the target
        // folder.
        var opt = new EnumerationOptions
        {
            RecurseSubdirectories = t.Recurse,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        // The cutoff is worked out once per walk. With a MinAge of 24 hours at 12:00 UTC the limit
        // is 12:00 the day before, so a file written at 11:00 today is kept.
        var limit = DateTime.UtcNow - t.MinAge;
        foreach (var root in t.Roots())
        {
            // A root that does not exist, such as a vendor cache folder on a PC without that GPU,
            // is skipped quietly.
            if (!Directory.Exists(root)) continue;
            IEnumerable<FileInfo> files;
            try
            {
                files = new DirectoryInfo(root).EnumerateFiles(t.Pattern, opt);
            }
            catch
            {
                continue;
            }
            // The enumerator is driven by hand because a yield return cannot sit inside a try that
            // has a catch. This way an error while moving to the next entry or reading it skips
            // that entry instead of ending the whole root.
            using var enumerator = files.GetEnumerator();
            while (true)
            {
                FileInfo f;
                try
                {
                    if (!enumerator.MoveNext()) break;
                    f = enumerator.Current;
                    // The age filter only runs when MinAge is greater than zero. Reading
                    // LastWriteTimeUtc can throw for a file that has vanished, and the catch below
                    // handles that.
                    if (t.MinAge > TimeSpan.Zero && f.LastWriteTimeUtc > limit) continue;
                }
                catch
                {
                    continue;
                }
                yield return f;
            }
        }
    }

    /// <summary>Quanto o alvo ocupa agora (bytes).</summary>
    public static long Scan(CleanTarget t)
    {
        // Item1 is the byte count; Clean splits the same tuple into bytes and items.
        if (t.IsRecycleBin) return Sys.RecycleBinSize().Item1;
        long total = 0;
        foreach (var f in Files(t))
            try { total += f.Length; } catch { /* some no meio da leitura */ }
        return total;
    }

    /// <summary>
    /// Apaga o alvo e conta o que realmente sumiu. Arquivo em uso é pulado (a falha entra
    /// em <see cref="CleanResult.Errors"/>), então o espaço liberado é o do disco de fato.
    /// </summary>
    public static CleanResult Clean(CleanTarget t)
    {
        if (t.IsRecycleBin)
        {
            // The size is read before emptying because the bin has nothing left to measure
            // afterward. If emptying fails, every item counts as an error and nothing counts as
            // freed.
            var (bytes, items) = Sys.RecycleBinSize();
            // An empty bin returns early, without calling EmptyRecycleBin.
            if (items == 0) return new CleanResult(0, 0, 0);
            return Sys.EmptyRecycleBin()
                ? new CleanResult(bytes, (int)items, 0)
                : new CleanResult(0, 0, (int)items);
        }

        long freed = 0;
        int removed = 0, errors = 0;
        // ToList finishes the whole walk before the first delete, so no folder is changed while it
        // is still being listed.
        foreach (var f in Files(t).ToList())
        {
            try
            {
                // The size is taken before Delete because Length cannot be read once the file is
                // gone. The freed and removed counts only grow after Delete succeeds.
                var size = f.Length;
                if (f.IsReadOnly) f.IsReadOnly = false;   // arquivo de caches às vezes vem read-only
                f.Delete();
                freed += size;
                removed++;
            }
            catch
            {
                errors++;
            }
        }

        // Only recursive targets can leave subfolders behind. The roots themselves are never
        // removed, because EnumerateDirectories returns only what is under them.
        if (t.Recurse)
            foreach (var root in t.Roots())
            {
                if (!Directory.Exists(root)) continue;
                List<string> dirs;
                try
                {
                    var all = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.ReparsePoint };
                    // A child's path is always longer than its parent's, so root\a\b comes before
                    // root\a, and by the time the parent's turn comes it may already be empty.
                    dirs = Directory.EnumerateDirectories(root, "*", all)
                        .OrderByDescending(d => d.Length).ToList();   // mais fundo primeiro
                }
                catch
                {
                    continue;
                }
                foreach (var dir in dirs)
                    try
                    {
                        // A folder is deleted only if it holds no entries at all, and the
                        // non-recursive Delete would fail rather than remove anything still
                        // inside.
                        if (!Directory.EnumerateFileSystemEntries(dir).Any())
                            Directory.Delete(dir, false);
                    }
                    catch { /* pasta em uso ou não vazia */ }
            }

        // Errors counts only files that could not be deleted; failures on folders are not counted.
        return new CleanResult(freed, removed, errors);
    }

    /// <summary>
    /// The units are binary, so 1,572,864 bytes is 1.5 × 2^20 and shows as "1.5 MB". The number
    /// format follows the current culture, so the decimal separator may be a comma.
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):0.00} GB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):0.0} MB",
        >= 1L << 10 => $"{bytes / (double)(1L << 10):0} KB",
        _ => bytes.ToString() + " B",
    };
}
