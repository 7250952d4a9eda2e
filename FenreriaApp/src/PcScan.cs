/*
 * Runs a five-step PC diagnostic covering the hardware check-up, recommended tweaks, tweaks that
 * were switched off again, memory use and temporary files. Each row is reported through the onRow
 * callback twice: once as a placeholder and once with its result. The finished ScanResult is
 * stored in Last. Verdict turns a result into a headline and detail text, and NearlyDone combines
 * NeedsAction with the app-wide score.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using Fenreria.App.Pages;
using Fenreria.Core;

namespace Fenreria.App;

/// <summary>Uma linha do diagnóstico: o que foi conferido e como ficou.</summary>
public sealed record ScanRow(string Title, string Result, int Level)
{
    /// <summary>
    /// Level below 0 means still checking, 0 good, 1 warning, anything higher bad; the same mapping
    /// selects both the glyph and the brush key.
    /// </summary>
    public string Glyph => Level switch { < 0 => "\uE895", 0 => "\uE73E", 1 => "\uE7BA", _ => "\uEA39" };
    /// <summary>
    /// Needs a running Application whose resources define Muted, Good, Warn and Bad, since
    /// FindResource throws when a key is missing.
    /// </summary>
    public Brush Tone => (Brush)Application.Current.FindResource(Level switch { < 0 => "Muted", 0 => "Good", 1 => "Warn", _ => "Bad" });
}

public sealed class ScanResult
{
    /// <summary>Ajustes recomendados que ainda estão desligados.</summary>
    public int Pending { get; set; }
    /// <summary>Ajustes que já estavam ligados e foram desligados depois.</summary>
    public int Drifted { get; set; }

    /// <summary>Pontos de atenção e amarelos do check-up de hardware.</summary>
    public int HardwareIssues { get; init; }

    /// <summary>Pendente de qualquer natureza. Comparar os dois números separados esconde
    /// que faltam ajustes: 6 recomendados quando o PC tinha 8 ligados e 2 desligados.</summary>
    public bool NeedsAction => Pending > 0 || Drifted > 0;

    public List<ScanRow> Rows { get; init; } = new();
    public List<CheckItem> Checkup { get; init; } = new();
    public DateTime Time { get; init; } = DateTime.Now;
}

/// <summary>
/// Diagnóstico do PC: o que falta fazer e quanto já foi feito.
/// </summary>
public static class PcScan
{
    /// <summary>
    /// Sizes the rows array, so step indexes passed to onRow run from 0 to Steps - 1.
    /// </summary>
    public const int Steps = 5;

    /// <summary>
    /// Stays null until a Run call completes.
    /// </summary>
    public static ScanResult Last { get; private set; }

    /// <param name="onRow">Chamado por linha, conforme cada uma termina, em sequência.</param>
    public static async Task<ScanResult> Run(Action<int, ScanRow> onRow, int paceMs = 380)
    {
        var engine  = AppState.Engine;
        var catalog = AppState.Catalog;
        bool admin  = AppState.IsAdmin;

        var rows = new ScanRow[Steps];
        // Reports a level -1 placeholder, runs the work, then waits out the rest of paceMs before
        // formatting and storing the row. Work taking 120 ms with the default 380 waits 260 ms;
        // work taking 500 ms waits nothing.
        async Task<T> Step<T>(int i, string title, Func<Task<T>> work, Func<T, (string text, int level)> tell)
        {
            onRow(i, new ScanRow(title, "Conferindo…", -1));
            var sw = Stopwatch.StartNew();
            var value = await work();
            int wait = paceMs - (int)sw.ElapsedMilliseconds;  // ritmo constante, sem "paradas" no meio da lista
            if (wait > 0) await Task.Delay(wait);
            var (text, level) = tell(value);
            onRow(i, rows[i] = new ScanRow(title, text, level));
            return value;
        }

        var items = await Step(0, "Peças e hardware", CheckupPage.Compute, list =>
        {
            // The tweaks item is excluded so tweak state is not counted as a hardware issue; the
            // principal issue is the first bad item in list order.
            var hw = list.Where(i => i.Id != "tweaks").ToList();
            var bad = hw.Where(i => i.Level is CheckLevel.Problema or CheckLevel.Atencao).ToList();
            return bad.Count == 0
                ? ($"{hw.Count} verificações, nenhum problema", 0)
                : ($"{(bad.Count == 1 ? "1 ponto de atenção" : $"{bad.Count} pontos de atenção")}. Principal: {bad[0].Title}",
                   bad.Any(i => i.Level == CheckLevel.Problema) ? 2 : 1);
        });
        // "is A or B" binds before &&, so this counts the same items as bad in the step above.
        int hardwareIssues = items.Count(i => i.Id != "tweaks" && i.Level is CheckLevel.Problema or CheckLevel.Atencao);

        var (rec, active) = await Step(1, "Ajustes do Windows", () => Task.Run(() =>
        {
            var list = catalog.Where(AppState.IsRecommended).ToList();
            // The result yields rec and active, and Pending is their difference: 8 recommended
            // with 6 on gives Pending 2 and a level 1 row.
            return (list.Count, list.Count(engine.IsActive));
        }), v => ($"{catalog.Count} ajustes conferidos: {v.Item2} de {v.Item1} recomendados ligados", v.Item2 < v.Item1 ? 1 : 0));

        // Drifted tweaks that need admin are counted only when the app has admin rights.
        int drifted = await Step(2, "Ajustes que voltaram ao padrão", () => Task.Run(() =>
            engine.Drifted(catalog).Count(t => !t.NeedsAdmin || admin)),
            n => n switch
            {
                0 => ("Tudo o que este app ligou continua ligado", 0),
                1 => ("1 ajuste foi desligado por uma atualização ou outro programa", 1),
                _ => ($"{n} ajustes foram desligados por uma atualização ou outro programa", 1),
            });

        await Step(3, "Memória", () => Task.Run(MemClean.Read), m =>
        {
            // A non-positive total would divide by zero below, so it is shown as a neutral row.
            if (m.Total <= 0) return ("Sem leitura", 0);
            double pct = 100.0 * (m.Total - m.Free) / m.Total;
            // 16 GB total with 2 GB free gives 87.5%, shown as 88% with level 1; 92% or more is
            // level 2.
            return ($"{pct:0}% em uso ({(m.Total - m.Free) / 1073741824.0:0.0} de {m.Total / 1073741824.0:0.0} GB)", pct >= 92 ? 2 : pct >= 85 ? 1 : 0);
        });

        await Step(4, "Arquivos temporários", () => Task.Run(() => Cleaner.Targets
            .Where(t => t.DefaultOn && (!t.NeedsAdmin || admin))
            .Sum(t => { try { return Cleaner.Scan(t); } catch { return 0L; } })), bytes =>
            (bytes < 50L << 20 ? $"{Cleaner.Size(bytes)}: disco em dia" : $"{Cleaner.Size(bytes)} podem ser limpos", bytes >= 1L << 30 ? 1 : 0));

        var result = new ScanResult
        {
            Rows = rows.ToList(), Checkup = items,
            Pending = rec - active, Drifted = drifted, HardwareIssues = hardwareIssues,
        };
        return Last = result;
    }

    /// <summary>A frase e o detalhe do veredito, a partir da conta que vale para todo lugar.</summary>
    public static (string headline, string detail) Verdict(ScanResult r)
    {
        var parts = new List<string>();
        if (r.Pending > 0) parts.Add(r.Pending == 1 ? "1 ajuste recomendado está desligado" : $"{r.Pending} ajustes recomendados estão desligados");
        if (r.Drifted > 0) parts.Add(r.Drifted == 1 ? "1 voltou ao padrão do Windows" : $"{r.Drifted} voltaram ao padrão do Windows");
        string extra = r.HardwareIssues == 0 ? ""
            : r.HardwareIssues == 1 ? " O check-up tem 1 ponto de atenção no hardware."
                                    : $" O check-up tem {r.HardwareIssues} pontos de atenção no hardware.";

        if (!r.NeedsAction)
            return ("Tudo certo: nenhum ajuste necessário", "Tudo o que é recomendado para este PC está ligado." + extra);

        // Pending takes priority in the headline: Pending 0 with Drifted 3 reads "faltam 3
        // ajustes".
        int shown = r.Pending > 0 ? r.Pending : r.Drifted;
        bool nearly = NearlyDone(r);
        return (nearly ? (shown == 1 ? "Quase pronto: falta 1 ajuste" : $"Quase pronto: faltam {shown} ajustes")
                       : "Este PC precisa de ajustes",
                string.Join(" e ", parts) + ". Clique em \"Otimizar para o meu PC\" ou aplique um por um abaixo." + extra);
    }

    /// <summary>Quase bom: a maior parte já está aplicada e só falta pouco.</summary>
    public static bool NearlyDone(ScanResult r) => r.NeedsAction && AppState.Score() >= 85;
}
