namespace Fenreria.Core;

/// <summary>Um perfil de uso: um conjunto inteiro de ajustes aplicado de uma vez, para um objetivo.</summary>
public sealed record UseProfile(string Id, string Name, string Summary, string Why,
    string Changes, string Keeps, IReadOnlyList<string> Ids);

/// <summary>O que foi aplicado por um perfil — para poder desfazer tudo de uma vez e para a
/// comparação aparecer.</summary>
public sealed class OptimizeRecord
{
    /// <summary>
    /// Profile id this record was made by; it is the key UseProfiles.Find uses, so an unknown id
    /// falls back to the balanced profile.
    /// </summary>
    public string ProfileId { get; set; } = "";
    public string ProfileName { get; set; } = "";
    /// <summary>
    /// Compared with benchmark run times in Measured: only runs strictly before count as "before"
    /// and strictly after as "after".
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;
    /// <summary>Identificadores no histórico de mudanças — são o que o desfazer usa.</summary>
    public List<string> EntryIds { get; set; } = new();
    /// <summary>
    /// Human-readable titles for display; undo never uses these, only EntryIds.
    /// </summary>
    public List<string> Applied { get; set; } = new();
    public List<string> Failed { get; set; } = new();
    /// <summary>
    /// True if any applied tweak asks for a reboot; simulated or failed tweaks never set it.
    /// </summary>
    public bool Reboot { get; set; }
    /// <summary>
    /// Set only when an undo pass had zero failures, so a partial undo can be retried.
    /// </summary>
    public bool Undone { get; set; }
}

/// <summary>Perfis de uso. Cada um liga ou desliga um conjunto de ajustes por objetivo.
///
/// O conjunto é calculado aqui, uma vez, pela indicação do catálogo
/// (o campo <c>Recommended</c>).</summary>
public static class UseProfiles
{
    public const string Fps = "fps";
    public const string Balanced = "equilibrio";
    public const string Record = "gravar";

    /// <summary>
    /// Built lazily on first access of All; the catalog must already be complete by then, because
    /// later catalog changes are not picked up.
    /// </summary>
    static IReadOnlyList<UseProfile>? _all;

    /// <summary>Os perfis recomendados pelo app.</summary>
    public static IReadOnlyList<UseProfile> All => _all ??= Build();

    /// <summary>O perfil pelo identificador; se não existir, o equilibrado.</summary>
    public static UseProfile Find(string id) =>
        All.FirstOrDefault(p => p.Id == id) ?? All.First(p => p.Id == Balanced);

    // Os ajustes que dão preferência ao jogo sobre os outros programas. O perfil de gravação
    // deixa estes de fora.
    static readonly string[] FavorGame =
        { "mmcss_games", "system_responsiveness", "win32_priority" };

    /// <summary>
    /// Added only to the FPS profile, on top of everything the catalog recommends.
    /// </summary>
    static readonly string[] FpsExtras = {
        "power_throttling_off", "animations_off", "transparency_off", "dynamic_lighting",
        "gamebar_controller", "narrator_hotkey",
    };

    /// <summary>Monta os perfis a partir dos ajustes recomendados no catálogo.</summary>
    static IReadOnlyList<UseProfile> Build()
    {
        // Every profile is derived from this one list, so flipping Recommended in the catalog
        // changes all three at once.
        var recommended = Catalog.All.Where(t => t.Recommended).Select(t => t.Id).ToArray();

        // Duplicate ids are harmless here: Plan turns Ids into a set, so an extra that is also
        // recommended is applied once.
        return new[]
        {
            new UseProfile(Fps,
                "Jogar com mais FPS",
                "Prioriza o desempenho do jogo acima de tudo.",
                "O Windows passa a dar preferência ao jogo, para de gravar e de rodar coisas por trás, e deixa de gastar placa de vídeo com efeitos da área de trabalho.",
                "A aparência do Windows fica mais simples: janelas e barra de tarefas sem transparência e sem animação. A imagem dentro do jogo não muda, porque este app não altera os gráficos do jogo.",
                "Áudio, rede, antivírus e recursos de segurança do Windows.",
                recommended.Concat(FpsExtras).ToArray()),

            new UseProfile(Balanced,
                "Equilibrar desempenho e qualidade",
                "Fluidez sem mudar a aparência de nada. Indicado se você estiver em dúvida.",
                "Aplica só o que é recomendado para qualquer PC: prioridade para o jogo, menos interrupções e menos propaganda e coleta de dados do Windows rodando por trás.",
                "Nada muda na aparência do Windows nem do jogo.",
                "Efeitos visuais do Windows, áudio, rede, antivírus e recursos de segurança.",
                recommended),

            new UseProfile(Record,
                "Jogar e gravar",
                "Considera o jogo e o gravador (OBS, NVIDIA, Game Bar) ao mesmo tempo.",
                "Limpa o que roda por trás e impede o Windows de reduzir a velocidade de programas em segundo plano, para o gravador não engasgar enquanto o jogo está na frente.",
                "Nada muda na aparência. Este perfil não dá prioridade ao jogo sobre os outros programas, para não tirar processador do gravador.",
                "A gravação da Xbox Game Bar, o OBS, os serviços de captura, o áudio, a rede, o antivírus e os recursos de segurança.",
                recommended.Except(FavorGame).Where(id => id != "game_dvr_off")
                    .Append("power_throttling_off").ToArray()),
        };
    }

    /// <summary>O que o perfil aplica agora: ajustes do perfil que ainda não estão
    /// ativos. Ajustes que pedem administrador só entram se o processo for administrador,
    /// e ajustes só para computador de mesa não entram em máquina com bateria.</summary>
    public static List<Tweak> Plan(UseProfile profile, IEnumerable<Tweak> catalog,
        Func<Tweak, bool> isActive, bool isAdmin, bool hasBattery)
    {
        // Only ids that appear in the passed catalog are planned; an id with no matching tweak is
        // silently ignored.
        var ids = profile.Ids.ToHashSet();
        return catalog.Where(t => ids.Contains(t.Id) && !isActive(t)
            && (!t.NeedsAdmin || isAdmin)
            && !(t.DesktopOnly && hasBattery)).ToList();
    }

    /// <summary>Ajustes que o perfil quer e que precisam do administrador, mas
    /// não estão ativos e este processo não é administrador. Vazio se estiver elevado —
    /// aquele caso já aparece em <see cref="Plan"/>.</summary>
    public static List<Tweak> Locked(UseProfile profile, IEnumerable<Tweak> catalog,
        Func<Tweak, bool> isActive, bool isAdmin, bool hasBattery)
    {
        // When elevated, admin-only tweaks are already part of Plan, so reporting them here too
        // would count them twice.
        if (isAdmin) return new List<Tweak>();
        var ids = profile.Ids.ToHashSet();
        return catalog.Where(t => ids.Contains(t.Id) && !isActive(t) && t.NeedsAdmin
            && !(t.DesktopOnly && hasBattery)).ToList();
    }

    /// <summary>Aplica o plano em sequência pelo motor. Cada ajuste grava no histórico,
    /// e o conjunto todo pode ser desfeito de uma vez.</summary>
    public static OptimizeRecord Apply(Engine engine, UseProfile profile,
        IReadOnlyList<Tweak> plan, Action<int, int>? progress = null)
    {
        var record = new OptimizeRecord { ProfileId = profile.Id, ProfileName = profile.Name };
        for (var i = 0; i < plan.Count; i++)
        {
            var t = plan[i];
            progress?.Invoke(i + 1, plan.Count);
            var r = engine.Enable(t);
            // A simulated run leaves nothing in the history, so it is neither counted as applied
            // nor as failed.
            if (r.Simulated) continue;
            if (!r.Ok) { record.Failed.Add($"{t.Title}: {r.Message}"); continue; }
            record.Applied.Add(t.Title);
            record.Reboot |= t.Reboot;
            // The most recent not-undone entry for this tweak is taken as the one Enable just
            // wrote; if none is found the tweak still counts as applied but cannot be undone
            // through this record.
            var entry = engine.History.LastOrDefault(e => e.Key == t.Id && !e.Undone);
            if (entry != null) record.EntryIds.Add(entry.Id);
        }
        return record;
    }

    /// <summary>Desfaz tudo o que o perfil aplicou, do último para o primeiro (a ordem inversa
    /// em que os ajustes foram gravados). Devolve (desfeitos, falharam).</summary>
    public static (int Undone, int Failed) Undo(Engine engine, OptimizeRecord record)
    {
        int done = 0, fail = 0;
        var history = engine.History;
        // Reverse order matters when two tweaks touch the same value: undoing the later one first
        // restores the intermediate state before the earlier one restores the original.
        foreach (var id in record.EntryIds.AsEnumerable().Reverse())
        {
            var entry = history.FirstOrDefault(e => e.Id == id);
            // Entries already undone or no longer in the history are skipped without counting as
            // failures, so running undo twice is harmless.
            if (entry == null || entry.Undone) continue;
            var r = engine.Undo(entry);
            // A simulated undo changes nothing, so the record must not be marked undone.
            if (r.Simulated) return (done, fail);
            if (r.Ok) done++; else fail++;
        }
        if (fail == 0) record.Undone = true;
        return (done, fail);
    }

    /// <summary>Par de medições dos quadros por segundo para comparar antes e depois do perfil.
    /// Procura a execução mais recente depois do perfil que tenha, do mesmo jogo, uma execução
    /// anterior ao perfil. Sem esse par devolve nada.</summary>
    public static (BenchRun Before, BenchRun After)? Measured(OptimizeRecord record, IEnumerable<BenchRun> runs)
    {
        // Runs with no FPS or no game name are dropped, so a broken run can never be picked as
        // either side of the pair.
        var valid = runs.Where(r => r.AvgFps > 0 && r.Game.Length > 0).ToList();
        // Newest after-run first; if its game has no before-run, an older after-run of another
        // game may still give a pair.
        foreach (var after in valid.Where(r => r.Time > record.Time).OrderByDescending(r => r.Time))
        {
            var before = valid.Where(r => r.Time < record.Time
                && r.Game.Equals(after.Game, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => r.Time).FirstOrDefault();
            if (before != null) return (before, after);
        }
        return null;
    }
}
