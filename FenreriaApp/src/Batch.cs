/*
 * Confirms and then applies a list of tweaks in order. It builds one confirmation text from the
 * titles and from the costs of every item whose risk is not Seguro, and it can create a restore
 * point first. Each tweak is then enabled on a background task while progress is reported, and one
 * summary dialog ends the run. In simulation mode the engine's plans are collected and shown
 * instead of a count. It returns false only for an empty list or a cancelled dialog; once
 * confirmed it returns true, even when every item failed.
 */
using System.Windows;
using Fenreria.Core;

namespace Fenreria.App;

/// <summary>
/// Aplica várias otimizações de uma vez,
/// com um ponto de restauração antes, porque mexe em coisas delicadas.
/// </summary>
public static class Batch
{
    /// <summary>Devolve true se algo foi aplicado (para atualizar as telas).</summary>
    public static async Task<bool> Run(Window owner, string title, string okLabel,
        List<Tweak> list, Action<string>? progress = null, string doneTitle = "Pronto")
    {
        if (list.Count == 0) return false;
        var engine = AppState.Engine;

        var names = string.Join("\n", list.Select(t => "•  " + t.Title));
        var delicate = list.Where(t => t.Risk != Risk.Seguro).ToList();
        // The restore-point sentence uses the same test as the step below, so the dialog only
        // announces a restore point when one will be attempted.
        var intro = engine.Simulate
            ? "Modo simulação ligado: nada será alterado, você só verá o que seria feito.\n\n"
            : AppState.Settings.RestorePointBeforeBatch && AppState.IsAdmin && !engine.Simulate
                ? "Antes de começar, o app pede ao Windows um ponto de restauração.\n\n" : "";
        var caution = delicate.Count > 0
            ? "\n\nLeia antes: " + string.Join("; ", delicate.Select(t => $"{t.Title} — {t.Cost}")) : "";
        if (!Dialog.Confirm(owner, title, intro + names + caution +
                "\n\nCada item pode ser desfeito depois em Histórico.", okLabel, "Cancelar"))
            return false;

        string restoreNote = "";
        if (AppState.Settings.RestorePointBeforeBatch && AppState.IsAdmin && !engine.Simulate)
        {
            progress?.Invoke("Criando ponto de restauração…");
            var (ok, info) = await Task.Run(() => RestorePoint.Create("OverFPS"));
            // A failed restore point does not stop the batch; its message is kept and appended to
            // the final summary.
            if (!ok) restoreNote = "\n\nAviso: " + info;
        }

        int applied = 0; bool reboot = false;
        var failures = new List<string>(); var plan = new List<string>();
        var done = new List<string>();
        for (int i = 0; i < list.Count; i++)
        {
            var t = list[i];
            progress?.Invoke($"Aplicando {i + 1} de {list.Count}…");
            var r = await Task.Run(() => engine.Enable(t));
            // Simulated results are never counted as applied, so in simulation the collected plan
            // is the only output.
            if (r.Simulated) plan.AddRange(r.Plan);
            else if (r.Ok) { applied++; reboot |= t.Reboot; done.Add("•  " + t.Title); }
            else failures.Add("•  " + t.Title + ": " + r.Message);
        }

        if (engine.Simulate)
            Dialog.Info(owner, "Simulação: nada foi alterado",
                       "Com o modo simulação desligado, isto seria feito:\n\n" + string.Join("\n", plan));
        else
        {
            // Example: three successes give "3 otimizações aplicadas."; zero successes give "0
            // otimizações aplicadas.".
            var text = (applied == 1 ? "1 otimização aplicada." : $"{applied} otimizações aplicadas.")
                + (done.Count > 0 ? "\n\nO que foi ligado:\n" + string.Join("\n", done) : "")
                + (reboot ? "\n\nAlgumas só valem depois de reiniciar o PC." : "")
                + (failures.Count > 0 ? "\n\nNão foi possível aplicar:\n" + string.Join("\n", failures) : "")
                + "\n\nPara voltar atrás, use o Histórico.";
            // The caller's doneTitle is used only when no item failed.
            Dialog.Info(owner, failures.Count == 0 ? doneTitle : "Concluído com avisos", text + restoreNote);
        }
        return true;
    }
}
