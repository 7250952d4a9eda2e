/*
 * Builds a plain-text diagnostic report in a single StringBuilder. It starts with a header holding
 * the version, the timestamp and system facts. Sections follow for check-up findings, the state of
 * each catalog tweak, the most recent history entries and benchmark runs, and, when present, the
 * tail of the error log.
 */
namespace Fenreria.Core;

public static class Diagnostics {
    public static string Build(Engine engine, IReadOnlyList<Tweak> catalog, IReadOnlyList<CheckItem> checkup,
                               IReadOnlyList<BenchRun> runs, string appVersion, string errorLog) {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"OverFPS {appVersion} — diagnóstico de {DateTime.Now:dd/MM/yyyy HH:mm}");
        sb.AppendLine($"{SysInfo.Windows()} | administrador: {(Sys.IsAdmin() ? "sim" : "não")} | notebook: {(Sys.HasBattery() ? "sim" : "não")}");
        sb.AppendLine($"{SysInfo.Cpu()} | {SysInfo.Gpu()} | {SysInfo.Ram()}");
        sb.AppendLine();
        sb.AppendLine("== Check-up ==");
        foreach (var c in checkup) sb.AppendLine($"[{c.Level}] {c.Area}: {c.Title}");
        sb.AppendLine();
        sb.AppendLine("== Otimizações ==");
        foreach (var t in catalog)
            sb.AppendLine($"{(engine.IsActive(t) ? "ATIVO  " : "deslig.")} {(engine.AppliedHere(t) ? "app" : "   ")} {t.Id} — {t.Title}");
        sb.AppendLine();
        sb.AppendLine("== Histórico (últimas 40 alterações) ==");
        // TakeLast returns every entry when there are fewer than 40.
        foreach (var h in engine.History.TakeLast(40))
            sb.AppendLine($"{h.Time:dd/MM HH:mm} {(h.Undone ? "desfeito" : "ativo   ")} {h.Key} — {h.Title}{(h.DriftSeen is null ? "" : $" (alterado por fora, visto em {h.DriftSeen:dd/MM HH:mm})")}");
        sb.AppendLine();
        sb.AppendLine("== Medições (últimas 10) ==");
        foreach (var r in runs.TakeLast(10))
            sb.AppendLine($"{r.Time:dd/MM HH:mm} {r.Game}: {r.AvgFps:0} FPS, 1% {r.Low1:0}, 0,1% {r.Low01:0}, {r.StuttersPerMin:0.0} travadas/min, nota {r.Score}");
        // The error section, including its heading, is left out entirely when the log is empty.
        if (errorLog.Length > 0) {
            sb.AppendLine();
            sb.AppendLine("== Erros registrados (final do arquivo) ==");
            // Only the last 4000 characters are kept: a 10,000-character log yields characters
            // 6000 through 9999.
            sb.AppendLine(errorLog.Length > 4000 ? errorLog[^4000..] : errorLog);
        }
        return sb.ToString();
    }
}
