/*
 * Drives a two-tab WPF page: one tab samples running processes and lets the user close them, the
 * other runs repair tools singly or as symptom-based sequences. LoadApps samples, filters and
 * binds the process list, and Close_Click reloads it after closing a program. RunRepair and
 * RunSteps share _cts as a one-run-at-a-time lock. While a run is active they mark every repair
 * and symptom busy, stream tool output into OutputText through a Progress callback, and restore
 * the UI from the returned exit codes. Cancel_Click cancels the active run through that same token
 * source.
 */
using System.Windows;
using System.Windows.Media;
using Fenreria.Core;

namespace Fenreria.App.Pages;

public partial class ToolsPage : IPage
{
    /// <summary>
    /// Non-null only while a repair or sequence is running; both run methods return immediately
    /// when it is set.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Stops overlapping samples when the tab switch, Refresh and Close all call LoadApps.
    /// </summary>
    private bool _sampling;

    private readonly List<RepairVM> _repairs = Repairs.Catalog.Select(r => new RepairVM(r)).ToList();
    private readonly List<SymptomVM> _symptoms = Symptoms.All.Select(s => new SymptomVM(s)).ToList();
    public IReadOnlyList<SymptomVM> SymptomItems => _symptoms;
    public string RunHeadline => RunTitle.Text;

    public ToolsPage()
    {
        InitializeComponent();
        RepairList.ItemsSource = _repairs;
        SymptomList.ItemsSource = _symptoms;
    }

    private bool AppsTab => TabApps.IsChecked == true;

    public void OnShow()
    {
        UpdateUi();
        if (AppsTab) _ = LoadApps();
    }

    private void UpdateUi()
    {
        // Skips the update when it is called before the named elements exist.
        if (AppList is null || Sub is null) return;
        AppList.Visibility = AppsTab ? Visibility.Visible : Visibility.Collapsed;
        RepairList.Visibility = SymptomArea.Visibility = AppsTab ? Visibility.Collapsed : Visibility.Visible;
        RefreshButton.Visibility = AppsTab ? Visibility.Visible : Visibility.Collapsed;
        Sub.Text = AppsTab
            ? "O que está usando processador e memória agora. Feche o que não precisa antes de jogar; os processos do Windows ficam protegidos."
            : "Escolha o que está acontecendo e o app roda os reparos certos, na ordem. São as ferramentas da própria Microsoft; use quando algo estiver quebrado, não como rotina.";
        if (!AppsTab) Status.Text = "Um reparo por vez. Os demorados podem ser interrompidos pelo botão Parar.";
    }

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // The tab's Checked event can fire while the page is still initializing, before the
        // controls it touches exist.
        if (!IsInitialized || TabApps is null) return;
        UpdateUi();
        if (AppsTab) _ = LoadApps();
    }

    public async Task<int> LoadApps()
    {
        // An overlapping call returns 0 instead of waiting for the sample already in progress.
        if (_sampling) return 0;
        _sampling = true;
        RefreshButton.IsEnabled = false;
        Status.Text = "Medindo o uso de cada programa…";

        var all = await Processes.SampleAsync(900);
        // Keeps processes using at least 30 MB or 0.5% CPU, then takes the first 30 in the order
        // SampleAsync returned.
        var list = all.Where(a => a.RamMb >= 30 || a.CpuPct >= 0.5).Take(30).ToList();
        // The largest RAM among the shown rows goes to every AppLoadVM as a shared reference; it
        // is 0 when nothing passed the filter.
        var max = list.Count > 0 ? list.Max(a => a.RamMb) : 0;
        AppList.ItemsSource = list.Select(a => new AppLoadVM(a, max)).ToList();
        var closable = list.Where(a => a.CanClose).ToList();
        // The status is written only if the apps tab is still selected, so it doesn't overwrite
        // the repairs text. Example: two closable apps totalling 1536 MB show 1536 / 1024.0 = 1.5
        // GB.
        if (AppsTab) Status.Text = $"{closable.Count} programas seus usando {closable.Sum(a => a.RamMb) / 1024.0:0.0} GB de memória. Mostrando os {list.Count} mais pesados.";
        RefreshButton.IsEnabled = true;
        _sampling = false;
        return list.Count;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadApps();

    private async void Close_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AppLoadVM vm) return;
        var owner = Window.GetWindow(this)!;
        if (AppState.Engine.Simulate)
        {
            Dialog.Info(owner, "Simulação: nada foi fechado", $"{vm.Title} ({vm.Detail}) seria fechado.");
            return;
        }
        if (!Dialog.Confirm(owner, "Fechar " + vm.Title + "?", "O que não estiver salvo nesse programa será perdido.", "Fechar", "Cancelar"))
            return;
        // Closing runs off the UI thread and returns how many processes were closed and how many
        // failed; the message depends on whether any failed.
        var (closed, fails) = await Task.Run(() => Processes.Close(vm.App));
        MainWindow.Notify(fails == 0 ? vm.Title + " fechado" : $"{vm.Title}: {closed} processos fechados, {fails} não puderam ser fechados");
        await LoadApps();
    }

    /// <summary>
    /// Returns -1 when nothing ran (busy, locked, paywall, simulation or declined); otherwise
    /// returns the tool's exit code, where -2 is treated as an interruption.
    /// </summary>
    public async Task<int> RunRepair(RepairVM vm, bool confirm = true)
    {
        if (_cts is not null || vm.Locked || !Paywall.Allow("reparos", this)) return -1;
        var owner = Window.GetWindow(this)!;

        if (AppState.Engine.Simulate)
        {
            Dialog.Info(owner, "Simulação: nada foi executado", "Seria executado:\n\n" + vm.Command);
            return -1;
        }
        if (confirm && !Dialog.Confirm(owner, vm.Title + "?",
            vm.Description + "\n\nComando: " + vm.Command + "\nDuração: " + vm.Duration +
            (vm.Reboot ? "\n\nVale depois de reiniciar o PC." : ""),
            "Executar", "Cancelar"))
            return -1;

        // Set before the first await, so a second click during the run sees it and is refused.
        _cts = new CancellationTokenSource();
        foreach (var r in _repairs) r.SetBusy(true);
        foreach (var s in _symptoms) s.SetBusy(true);
        OutputBox.Visibility = Visibility.Visible;
        CancelButton.Visibility = Visibility.Visible;
        RunDot.Fill = (Brush)FindResource("Accent");
        RunTitle.Text = "Executando: " + vm.Title;
        OutputText.Text = "> " + vm.Command + "\n";
        Scroll.ScrollToTop();

        // Created on the UI thread, so the callback updates controls there. When both the new line
        // and the last shown line contain '%', the old line is removed first. Example: ">
        // cmd\n10%\n" trims to "> cmd\n10%", is cut after the last '\n' to "> cmd\n", and then
        // "20%\n" is appended.
        var progress = new Progress<string>(line =>
        {
            if (line.Contains('%'))
            {
                var lines = OutputText.Text.TrimEnd().Split('\n');
                if (lines[^1].Contains('%')) OutputText.Text = OutputText.Text[..(OutputText.Text.TrimEnd().LastIndexOf('\n') + 1)];
            }
            OutputText.Text += line + "\n";
            OutputScroll.ScrollToEnd();
        });

        var code = await Repairs.RunAsync(vm.Tool, progress, _cts.Token);
        // Cleared before the UI is reset, so the next run can start.
        _cts = null;
        foreach (var r in _repairs) r.SetBusy(false);
        foreach (var s in _symptoms) s.SetBusy(false);
        CancelButton.Visibility = Visibility.Collapsed;
        // 0 gives Good, -2 gives Muted, and any other code gives Warn.
        RunDot.Fill = (Brush)FindResource(code == 0 ? "Good" : code == -2 ? "Muted" : "Warn");
        RunTitle.Text = code == 0 ? "Concluído: " + vm.Title + (vm.Reboot ? " (reinicie o PC para valer)" : "")
            : code == -2 ? "Interrompido: " + vm.Title
            : $"Terminou com aviso (código {code}): {vm.Title}. Leia a saída abaixo.";
        return code;
    }

    /// <summary>
    /// Returns one code per step that actually ran; the list is empty when the sequence never
    /// started.
    /// </summary>
    public async Task<List<int>> RunSteps(string title, IReadOnlyList<RepairTool> steps, string ifNot = "", bool confirm = true)
    {
        var codes = new List<int>();
        if (_cts is not null || steps.Count == 0 || !Paywall.Allow("reparos", this)) return codes;
        var owner = Window.GetWindow(this)!;
        var plan = string.Join("\n", steps.Select((t, i) => $"{i + 1}. {t.Title} ({t.Duration})"));

        if (AppState.Engine.Simulate)
        {
            Dialog.Info(owner, "Simulação: nada foi executado", "Seria executado:\n\n" + plan);
            return codes;
        }
        // The reboot notice appears if any single step needs a restart.
        var reboot = steps.Any(t => t.Reboot);
        if (confirm && !Dialog.Confirm(owner, title + "?",
            "O app vai rodar, nesta ordem:\n\n" + plan + "\n\n" + string.Join("\n", steps.Select(t => "•  " + t.Description)) +
            (reboot ? "\n\nNo fim, reinicie o PC para valer." : ""),
            "Resolver", "Cancelar"))
            return codes;

        _cts = new CancellationTokenSource();
        foreach (var r in _repairs) r.SetBusy(true);
        foreach (var s in _symptoms) s.SetBusy(true);
        OutputBox.Visibility = Visibility.Visible;
        CancelButton.Visibility = Visibility.Visible;
        RunDot.Fill = (Brush)FindResource("Accent");
        // Each step writes its own header and command line below.
        OutputText.Text = "";
        Scroll.ScrollToTop();

        var progress = new Progress<string>(line =>
        {
            if (line.Contains('%'))
            {
                var lines = OutputText.Text.TrimEnd().Split('\n');
                if (lines[^1].Contains('%')) OutputText.Text = OutputText.Text[..(OutputText.Text.TrimEnd().LastIndexOf('\n') + 1)];
            }
            OutputText.Text += line + "\n";
            OutputScroll.ScrollToEnd();
        });

        for (int i = 0; i < steps.Count; i++)
        {
            var tool = steps[i];
            RunTitle.Text = $"Passo {i + 1} de {steps.Count}: {tool.Title}";
            OutputText.Text += $"== {i + 1}. {tool.Title} ==\n> {tool.CommandLine}\n";
            var code = await Repairs.RunAsync(tool, progress, _cts.Token);
            codes.Add(code);
            await Task.Delay(150);
            // Only a cancellation ends the loop early; a failing step still lets the later steps
            // run.
            if (code == -2) break;
        }

        _cts = null;
        foreach (var r in _repairs) r.SetBusy(false);
        foreach (var s in _symptoms) s.SetBusy(false);
        CancelButton.Visibility = Visibility.Collapsed;
        // A cancellation outranks a failure when the title and dot colour are chosen.
        var cancelled = codes.Contains(-2);
        var failed = codes.Any(c => c != 0 && c != -2);
        RunDot.Fill = (Brush)FindResource(cancelled ? "Muted" : failed ? "Warn" : "Good");
        RunTitle.Text = cancelled ? "Interrompido: " + title
            : failed ? "Terminou com aviso: " + title + ". Leia a saída abaixo."
            : "Concluído: " + title + (reboot ? ". Reinicie o PC para valer." : ".");
        // The follow-up hint is shown after a completed or failed sequence, but not after a
        // cancelled one.
        if (!cancelled && ifNot.Length > 0) OutputText.Text += "\nSe o problema continuar: " + ifNot + "\n";
        OutputScroll.ScrollToEnd();
        return codes;
    }

    private async void Solve_Click(object sender, RoutedEventArgs e)
    {
        // Locked symptoms are ignored; the symptom's tools are copied into a list before they are
        // passed to RunSteps.
        if ((sender as FrameworkElement)?.DataContext is SymptomVM vm && !vm.Locked)
            await RunSteps(vm.Title, vm.Symptom.Tools.ToList(), vm.Symptom.IfNot);
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is RepairVM vm) await RunRepair(vm);
    }

    /// <summary>
    /// Does nothing when no run is active.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    public IReadOnlyList<RepairVM> RepairItems => _repairs;
    public string Output => OutputText.Text;
}
