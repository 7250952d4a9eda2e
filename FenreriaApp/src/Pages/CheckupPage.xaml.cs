/*
 * Runs a system checkup and shows its findings. Problems go in the main list, passing checks go in
 * a collapsed footer, and an upgrade suggestion is built from measured matches, the highest
 * monitor refresh rate and installed memory. Compute and ComputeUpgrade are static, so they can
 * run without the page, and Compute keeps its latest result in Last. Run is guarded by _busy, and
 * _done limits automatic runs to the first OnShow. Each finding's action button reads an action
 * string: an https link opens in the browser, "hz:" changes a monitor's refresh rate and then
 * rechecks, and anything else is treated as a page to navigate to.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using Fenreria.Core;

namespace Fenreria.App.Pages;

public partial class CheckupPage : UserControl, IPage
{
    public CheckupPage()
        => InitializeComponent();
    public void OnShow()
    {
        // Later visits keep the earlier results until the user presses the button or an action
        // triggers a recheck.
        if (_done)
            return;
        _ = Run();
    }

    // Os achados mais recentes.
    public static List<CheckItem>? Last { get; private set; }

    // A ANÁLISE, separada da tela: a conferência roda em segundo plano.
    public static async Task<List<CheckItem>> Compute()
    {
        // Counts catalog entries that are recommended but not active in the engine; this number is
        // passed to Checkup.Run.
        var pending = AppState.Catalog.Count(t => AppState.IsRecommended(t) && !AppState.Engine.IsActive(t));
        var admin = AppState.IsAdmin;
        // The admin flag and pending count are read before the hop, so Checkup.Run on the thread
        // pool only gets plain values.
        var items = await Task.Run(() => Checkup.Run(admin, pending));
        return Last = items;
    }

    public static string Summarize(List<CheckItem> items)
    {
        int warn = items.Count(i => i.Level == CheckLevel.Atencao);
        int info = items.Count(i => i.Level == CheckLevel.Info);
        int ok = items.Count(i => i.Level == CheckLevel.Ok);
        // For example, 0 warnings, 0 info and 12 ok gives "Tudo certo: 12 verificações sem
        // problema.".
        if (warn == 0 && info == 0)
            return $"Tudo certo: {ok} verificações sem problema.";
        var parts = new List<string>();
        if (warn > 0)
            parts.Add(warn == 1 ? "1 item para corrigir" : $"{warn} itens para corrigir");
        if (info > 0)
            parts.Add(info == 1 ? "1 ponto de atenção" : $"{info} pontos de atenção");
        parts.Add($"{ok} ok");
        // For example, 2 warnings, 1 info and 9 ok gives "2 itens para corrigir  ·  1 ponto de
        // atenção  ·  9 ok".
        return string.Join("  ·  ", parts);
    }

    bool _busy, _done;
    async Task Run()
    {
        // Stops a second check from starting while one is running, whether it comes from the
        // button, OnShow or an action click.
        if (_busy)
            return;
        _busy = true;
        RunButton.IsEnabled = false;
        Summary.Text = "Conferindo o hardware e o Windows…";
        var items = await Compute();

        // Every level except Ok lands in the main list, in the order Checkup.Run returned.
        Items.ItemsSource = items
            .Where(i => i.Level != CheckLevel.Ok)
            .Select(i => new CheckVM(i)).ToList();

        // O QUE ESTÁ CERTO, recolhido num rodapé discreto. O título resume: se nenhum
        // item passar, ele some junto com a caixa.
        var okItems = items.Where(i => i.Level == CheckLevel.Ok).Select(i => new CheckVM(i)).ToList();
        OkItems.ItemsSource = okItems;
        OkTitle.Visibility = okItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        OkTitle.Text = okItems.Count == 1
            ? "1 VERIFICAÇÃO SEM PROBLEMA"
            : $"{okItems.Count} VERIFICAÇÕES SEM PROBLEMA  ·  PASSE O MOUSE PARA VER O DETALHE";

        // The upgrade advice is awaited before the summary text replaces the "Conferindo…"
        // message.
        ShowUpgrade(await ComputeUpgrade());
        Summary.Text = Summarize(items) + "  Os itens no topo são os que mais pesam no desempenho dos jogos.";
        _busy = false;
        _done = true;
        RunButton.IsEnabled = true;
    }

    // A sugestão de melhoria, a partir das partidas medidas, da maior taxa de
    // atualização entre os monitores e da memória instalada.
    public static async Task<UpgradeAdvice?> ComputeUpgrade(IEnumerable<BenchRun>? runs = null)
    {
        // Callers can pass their own runs; otherwise the stored runs are used. ToList takes a
        // snapshot before the work moves to a background thread.
        var measured = (runs ?? Perf.Store.Runs).ToList();
        // Converts bytes to GiB (2^30). For example, 17,179,869,184 bytes gives 16.0. A missing
        // monitor or sample gives 0.
        var ramGb = (AppState.Monitor?.Peek()?.RamTotal ?? 0) / 1_073_741_824.0;
        return await Task.Run(() =>
        {
            int hz = 0;
            try
            {
                // DefaultIfEmpty(0) keeps Max from throwing when no display is listed. Any failure
                // in listing also leaves hz at 0.
                hz = Displays.List().Select(d => d.Hz).DefaultIfEmpty(0).Max();
            }
            catch
            { }
            return Upgrade.Advise(measured, hz, ramGb);
        });
    }

    // A SUGESTÃO: o título, a explicação e o que olhar. Sem sugestão, aparece a dica.
    public void ShowUpgrade(UpgradeAdvice? advice)
    {
        // The card and the hint are mutually exclusive, so exactly one of them is visible.
        UpgradeCard.Visibility = advice is null ? Visibility.Collapsed : Visibility.Visible;
        UpgradeHint.Visibility = advice is null ? Visibility.Visible : Visibility.Collapsed;
        if (advice is null)
            return;
        UpgradeBasis.Text = advice.Sessions == 1
            ? "COM BASE EM 1 PARTIDA MEDIDA"
            : $"COM BASE EM {advice.Sessions} PARTIDAS MEDIDAS";
        UpgradeTitle.Text = advice.Title;
        UpgradeWhy.Text = advice.Why;
        UpgradeWhat.Text = advice.What;
        UpgradeNot.Text = advice.NotNow;
    }

    void Run_Click(object sender, RoutedEventArgs e) => _ = Run();
    void Action_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose DataContext is a CheckVM are handled. Any other sender is ignored.
        if (sender is not Button { DataContext: CheckVM vm })
            return;
        var action = vm.Item.Action;
        var owner = Window.GetWindow(this);

        // Link de documentação oficial: abre no navegador.
        if (action.StartsWith("https://"))
        {
            // UseShellExecute lets the system open the URL in the default browser. A launch
            // failure is silently ignored.
            try { Process.Start(new ProcessStartInfo(action) { UseShellExecute = true }); }
            catch { }
            return;
        }
        if (action.StartsWith("hz:"))
        {
            // hz:<dispositivo>|<valor>. Volta a conferir ao final para o aviso sumir.
            var parts = action[3..].Split('|');
            // For "hz:X|144", parts[0] is "X", which is passed to SetHz, and parts[1] parses to
            // 144.
            var target = int.Parse(parts[1]);
            // In simulation mode it only reports what would change and does not recheck.
            if (AppState.Engine.Simulate)
            {
                Dialog.Info(owner, "Simulação: nada foi alterado", $"O monitor seria colocado em {target} Hz.");
                return;
            }
            if (!Dialog.Confirm(owner, $"Colocar o monitor em {target} Hz?",
                "A tela pisca por um instante. A resolução continua a mesma.", "Aplicar", "Cancelar"))
                return;

            if (Displays.SetHz(parts[0], target))
                MainWindow.Notify($"Monitor em {target} Hz");
            else
                Dialog.Info(owner, "Não foi possível",
                    "O driver de vídeo recusou a mudança. Ajuste em Configurações > Sistema > Tela > Tela avançada.");
            // Rechecks whether or not the driver accepted the change, so the list reflects the
            // real rate.
            _ = Run();
            return;
        }
        // Any other action string is treated as a destination for MainWindow.GoTo.
        MainWindow.GoTo(action);
    }
}
