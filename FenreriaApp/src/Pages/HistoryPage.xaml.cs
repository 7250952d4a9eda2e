/*
 * Lists the change history of AppState.Engine and lets the user undo one item, undo everything, or
 * create a system restore point. Reload builds HistoryVM rows from Engine.History and folds all
 * pending entries that share a key into a single row. Every action handler calls Reload afterward,
 * so the rows and button states match the engine again. Undo and restore work runs through
 * Task.Run off the UI thread, and controls are touched only after the await returns.
 */
using Fenreria.Core;

namespace Fenreria.App.Pages;

/// <summary>
/// One list row. The list passed in must not be empty, since Entry is its first element. For a
/// grouped key, All holds the pending repeats in reverse history order.
/// </summary>
public sealed class HistoryVM(List<ChangeEntry> all)
{
    public ChangeEntry Entry { get; } = all[0];
    public List<ChangeEntry> All { get; } = all;
    public string Title => Entry.Title;
    public bool Undone => Entry.Undone;
    public bool CanUndo => !Entry.Undone;
    public double Opacity => Entry.Undone ? 0.55 : 1;

    public string Detail
    {
        get
        {
            // Counts the settings this entry touched. For example, Reg 2, Svc 1, Nv 0, Appx 0 and
            // a PowerChanged that is not false give n = 4, shown as "4 alterações no Windows".
            int n = Entry.Reg.Count + Entry.Svc.Count + Entry.Nv.Count + Entry.Appx.Count + (Entry.PowerChanged != false ? 1 : 0);
            string extra = All.Count > 1 ? $"  ·  aplicado {All.Count} vezes" : "";
            var t = Catalog.Find(Entry.Key);
            // Flags a pending entry whose catalog tweak the engine no longer reports as active.
            // Keys not found in Catalog are never flagged.
            bool reverted = t != null && !Entry.Undone && !AppState.Engine.IsActive(t);
            return $"{Entry.Time:dd/MM/yyyy HH:mm}  ·  {Entry.Group}  ·  {(n == 1 ? "1 alteração no Windows" : n + " alterações no Windows")}{extra}" + (reverted ? "  ·  voltou ao padrão do Windows" : "");
        }
    }
}

public partial class HistoryPage : UserControl, IPage
{
    public HistoryPage()
    {
        InitializeComponent();
    }

    public void OnShow() => Reload();

    private void Reload()
    {
        var all = AppState.Engine.History;
        var rows = new List<HistoryVM>();
        var seen = new HashSet<string>();
        // Walks the history in reverse stored order. Undone or keyless entries each get their own
        // row. The first pending entry of a key opens a row for every pending entry with that key,
        // and seen skips the rest. Undone entries never enter seen, so they don't block a group.
        foreach (var e in all.Reverse())
        {
            if (e.Undone || string.IsNullOrEmpty(e.Key))
            {
                rows.Add(new HistoryVM([e]));
                continue;
            }
            if (!seen.Add(e.Key)) continue;
            // agrupa o item: ação atual + repetições pendentes; desfazer o item restaura o valor original de todas
            rows.Add(new HistoryVM(all.Reverse().Where(h => !h.Undone && h.Key == e.Key).ToList()));
        }
        Items.ItemsSource = rows;
        // pending counts every entry not yet undone, grouped or not. The empty message shows only
        // when the history has no entries at all.
        int pending = all.Count(e => !e.Undone);
        Empty.Visibility = all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UndoAllButton.IsEnabled = pending > 0;
        RestoreButton.IsEnabled = AppState.IsAdmin;
        RestoreButton.ToolTip = AppState.IsAdmin ? null : "Precisa do app aberto como administrador";
        Info.Text = all.Count == 0
            ? "O app guarda o valor original de tudo o que muda, para você poder voltar atrás."
            : $"{pending} alterações ativas. Desfazer devolve o valor exato que estava no Windows antes.";
    }

    private async void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not HistoryVM vm) return;
        var r = await Task.Run(() =>
        {
            // Undoes the group's entries in order and stops at the first failed or simulated
            // result. r is that result, or the last one if none stopped the loop, so a partial
            // failure reports its own message.
            var res = AppState.Engine.Undo(vm.All[0]);
            foreach (var extra in vm.All.Skip(1))
                if (!res.Ok || res.Simulated) break; else res = AppState.Engine.Undo(extra);
            return res;
        });
        if (r.Simulated)
            Dialog.Info(Window.GetWindow(this), "Simulação: nada foi alterado",
                "Desligue o modo simulação em Configurações para desfazer de verdade.");
        else if (!r.Ok)
            Dialog.Info(Window.GetWindow(this), "Não foi possível desfazer", r.Message);
        else
            MainWindow.Notify("Desfeito: " + vm.Title);
        Reload();
    }

    private async void UndoAll_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        // Checked before the confirmation, so in simulation mode the count prompt is never shown.
        if (AppState.Engine.Simulate)
        {
            Dialog.Info(owner, "Simulação: nada foi alterado", "Desligue o modo simulação em Configurações para desfazer de verdade.");
            return;
        }
        int pending = AppState.Engine.History.Count(h => !h.Undone);
        if (!Dialog.Confirm(owner, $"Desfazer as {pending} alterações?",
            "O Windows volta a ficar como estava antes de cada alteração feita por este app.", "Desfazer tudo", "Cancelar")) return;
        // The button is not re-enabled here; Reload sets it from the remaining pending count.
        UndoAllButton.IsEnabled = false;
        var op = await Task.Run(() => AppState.Engine.UndoAll());
        // Item1 is the number of changes undone, and Item2 is the number that failed.
        int ok = op.Item1, fail = op.Item2;
        Reload();
        if (fail > 0)
            Dialog.Info(owner, "Concluído com avisos", $"{ok} desfeitas, {fail} não puderam ser desfeitas (abra o app como administrador e tente de novo).");
        else
            MainWindow.Notify($"{ok} alterações desfeitas");
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        RestoreButton.IsEnabled = false;
        RestoreButton.Content = "Criando…";
        // Item1 tells whether the point was created, and Item2 is the message shown in either
        // case.
        var op = await Task.Run(() => RestorePoint.Create("OverFPS"));
        bool ok = op.Item1;
        string msg = op.Item2;
        // The label and the enabled state are restored whatever the outcome, before the result is
        // reported.
        RestoreButton.Content = "Criar ponto de restauração";
        RestoreButton.IsEnabled = true;
        if (ok) MainWindow.Notify(msg);
        else Dialog.Info(Window.GetWindow(this), "Ponto de restauração não criado", msg);
    }
}
