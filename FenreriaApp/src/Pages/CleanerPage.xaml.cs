/*
 * Scans every clean target one at a time on background threads and shows the selected and
 * available totals. After confirmation, it deletes the selected targets and rescans each one. It
 * also toggles and saves the automatic-clean setting. Scan and Clean_Click share _busy, which
 * keeps them from overlapping. UpdateTotal must run after sizes or selections change, because it
 * also sets whether the clean button is enabled.
 */
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Fenreria.Core;

namespace Fenreria.App.Pages;

public partial class CleanerPage : UserControl, IPage
{
    // Reaproveita o MESMO objeto de cada card em todo refresh da lista.
    readonly List<CleanVM> _items = Cleaner.Targets.Select(t => new CleanVM(t)).ToList();

    public CleanerPage()
    {
        InitializeComponent();
        // The list is bound once; the cards refresh through each CleanVM's SetBytes notifications.
        Items.ItemsSource = _items;
    }

    bool _busy, _scanned;
    public void OnShow()
    {
        // Only the first visit scans, but the auto-clean switch and text are refreshed on every
        // visit.
        if (!_scanned)
            _ = Scan();
        var settings = AppState.Settings;
        AutoSwitch.IsChecked = settings.AutoClean;
        AutoText.Text = "Com o app aberto, apaga sozinho só as categorias seguras (temporários e relatórios de erro antigos). Nunca esvazia a Lixeira." +
            (settings.LastAutoClean.Year > 2000 ? $" Última limpeza automática: {settings.LastAutoClean:dd/MM/yyyy}." : "");
    }

    async Task Scan()
    {
        if (_busy)
            return;
        _busy = true;
        // _scanned is set up front, so showing the page again mid-scan does not queue another
        // scan.
        _scanned = true;
        ScanButton.IsEnabled = CleanButton.IsEnabled = false;
        Total.Text = "Analisando…";
        foreach (var vm in _items)
        {
            // Resetting to -1 shows "…" on each card until its own scan finishes.
            vm.SetBytes(-1);
            var bytes = await Task.Run(() => Cleaner.Scan(vm.Target));
            vm.SetBytes(bytes);
        }
        _busy = false;
        ScanButton.IsEnabled = true;
        UpdateTotal();
    }

    void UpdateTotal()
    {
        // Bytes > 0 leaves out unmeasured (-1) and empty targets.
        var selected = _items.Where(i => i.Selected && i.Bytes > 0).Sum(i => i.Bytes);
        var available = _items.Where(i => i.Bytes > 0).Sum(i => i.Bytes);
        Total.Text = available == 0
            ? "Nada para limpar agora."
            : $"{Cleaner.Size(selected)} selecionados de {Cleaner.Size(available)} que podem ser liberados.";
        // The clean button is enabled only when nothing is running and the selection holds some
        // bytes.
        CleanButton.IsEnabled = !_busy && selected > 0;
    }

    void Check_Click(object sender, RoutedEventArgs e) => UpdateTotal();
    void Scan_Click(object sender, RoutedEventArgs e) => _ = Scan();

    // ---- limpeza automática ----

    void Auto_Click(object sender, RoutedEventArgs e)
    {
        AppState.Settings.AutoClean = AutoSwitch.IsChecked == true;
        AppState.Settings.Save();
        MainWindow.Notify(AppState.Settings.AutoClean
            ? "Limpeza automática semanal ligada"
            : "Limpeza automática desligada");
    }

    async void Clean_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !Paywall.Allow("limpeza", this))
            return;   // versão de teste: pede ativação.
        var owner = Window.GetWindow(this);
        // Checked cards with an unknown or zero size are skipped.
        var picked = _items.Where(i => i.Selected && i.Bytes > 0).ToList();
        if (picked.Count == 0)
            return;
        var total = picked.Sum(i => i.Bytes);

        if (AppState.Engine.Simulate)
        {
            Dialog.Info(owner, "Simulação: nada foi apagado",
                $"Com o modo simulação desligado, seriam liberados cerca de {Cleaner.Size(total)}:\n\n" +
                string.Join("\n", picked.Select(p => $"•  {p.Title}: {Cleaner.Size(p.Bytes)}")));
            return;
        }

        // Adds an extra warning only when the Recycle Bin is among the picked targets.
        var wipesRecycleBin = picked.Any(p => p.Target.IsRecycleBin);
        var warn = wipesRecycleBin ? "\n\nA Lixeira está na lista: o que está nela será apagado de vez." : "";
        if (!Dialog.Confirm(owner, $"Liberar cerca de {Cleaner.Size(total)}?",
            string.Join("\n", picked.Select(p => $"•  {p.Title}: {Cleaner.Size(p.Bytes)}")) +
            warn + "\n\nArquivos em uso são mantidos. A limpeza não pode ser desfeita.",
            "Limpar", "Cancelar"))
            return;

        _busy = true;
        ScanButton.IsEnabled = CleanButton.IsEnabled = false;
        long freed = 0, kept = 0;
        foreach (var vm in picked)
        {
            Total.Text = $"Limpando: {vm.Title}…";
            // Each target is cleaned and then rescanned. Result.Kept counts files left in place
            // because they were in use.
            var result = await Task.Run(() => Cleaner.Clean(vm.Target));
            freed += result.FreedBytes;
            kept += result.Kept;
            // Recalcula o que sobrou (em uso fica de fora).
            var rest = await Task.Run(() => Cleaner.Scan(vm.Target));
            vm.SetBytes(rest);
        }
        _busy = false;
        ScanButton.IsEnabled = true;
        // Recomputes the totals from the rescanned sizes and re-enables the clean button if
        // anything is still selected.
        UpdateTotal();
        MainWindow.Notify($"{Cleaner.Size(freed)} liberados" +
            (kept > 0 ? $" · {kept} arquivos em uso foram mantidos" : ""));
    }
}
