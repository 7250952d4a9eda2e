namespace Fenreria.Core;

/// <summary>Escolhe os programas pesados a fechar antes de jogar.</summary>
public static class GamePrep
{
    /// <summary>Memória mínima para um programa contar como pesado.</summary>
    public const double MinMb = 400;

    /// <summary>Programas que podem ser fechados, do mais pesado ao mais leve, sem o próprio jogo.</summary>
    public static List<AppLoad> Heavy(IEnumerable<AppLoad> apps, string? gameExe = null)
    {
        // Only the file name without .exe is compared, because AppLoad.Name is a process name.
        var game = !string.IsNullOrEmpty(gameExe) ? Path.GetFileNameWithoutExtension(gameExe) : "";
        return apps
            .Where(a => a.CanClose && a.RamMb >= MinMb
                        && !a.Name.Equals(game, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(a => a.RamMb)
            .ToList();
    }

    /// <summary>Programa que costuma rodar junto com jogos.</summary>
    public static bool IsCompanion(AppLoad app) => Companions.Contains(app.Name);

    /// <summary>Vale sugerir: menos da metade da memória livre e 2 GB ou mais em programas comuns.</summary>
    public static bool Needed(ulong totalBytes, ulong availBytes, IEnumerable<AppLoad> heavy)
    {
        // totalBytes of 0 means memory is unknown, so nothing is suggested. Companions are left
        // out of the 2 GB sum, but they still appear in Heavy.
        if (totalBytes > 0UL && availBytes < totalBytes / 2UL)
            return heavy.Where(a => !IsCompanion(a)).Sum(a => a.RamMb) >= 2048;
        return false;
    }

    private static readonly HashSet<string> Companions = new(StringComparer.OrdinalIgnoreCase)
    {
        "Discord", "steam", "steamwebhelper", "EpicGamesLauncher", "EpicWebHelper", "obs64",
        "NVIDIA app", "NVIDIA Overlay", "nvcontainer", "RiotClientServices", "Battle.net",
        "EADesktop", "GalaxyClient", "upc", "XboxPcApp", "Spotify"
    };
}

/// <summary>Liga o plano de energia de jogo e volta ao anterior depois.</summary>
public static class GameBoost
{
    /// <summary>Devolve o plano a restaurar; vazio quando o plano já estava ativo.</summary>
    public static string Enter()
    {
        // An empty result tells Exit there is nothing to restore.
        if (PowerPlan.IsActive()) return "";
        // sem plano anterior conhecido, volta ao Equilibrado do Windows
        return PowerPlan.Activate() ?? PowerPlan.Balanced;
    }

    public static void Exit(string previous)
    {
        if (string.IsNullOrEmpty(previous)) return;
        PowerPlan.Deactivate(previous);
    }
}
