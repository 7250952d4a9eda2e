namespace Fenreria.Core;

/// <summary>Limpeza periódica, só com os alvos seguros.</summary>
public static class Maintenance
{
    /// <summary>
    /// Local time is used. A last value in the future gives a negative span, so it is not due.
    /// </summary>
    public static bool IsDue(DateTime last, int everyDays) =>
        (DateTime.Now - last).TotalDays >= everyDays;

    /// <summary>Alvos ligados por padrão, sem a Lixeira, e só os permitidos sem Administrador.</summary>
    public static IEnumerable<CleanTarget> SafeTargets(bool isAdmin) =>
        Cleaner.Targets.Where(t => t.DefaultOn && !t.IsRecycleBin && (!t.NeedsAdmin || isAdmin));

    /// <summary>Limpa cada alvo; um alvo que falha não para os outros.</summary>
    public static long Run(IEnumerable<CleanTarget> targets)
    {
        long freed = 0;
        foreach (var target in targets)
        {
            // A target that fails adds nothing, and the bytes freed by the others still count.
            try { freed += Cleaner.Clean(target).FreedBytes; }
            catch { }
        }
        return freed;
    }
}
