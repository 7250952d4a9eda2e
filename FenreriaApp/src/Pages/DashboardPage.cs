/*
 * Drives the dashboard page. A 1.5 s timer reads live CPU, GPU, RAM and disk figures from
 * AppState.Monitor, and every 10 minutes it also checks whether applied tweaks have been turned
 * off. OnShow refreshes the score, drift banner, checkup, cleaner and benchmark cards, then shows
 * the cached PC scan or starts a new one. The action handlers share the _busy flag so that two of
 * them cannot run at once: reapplying, applying one tweak, memory cleaning and undo set it, and
 * Boost checks it. Most actions finish with RefreshScore then RefreshGuard so the page reflects
 * the engine's new state.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Fenreria.App;
using Fenreria.Core;

namespace Fenreria.App.Pages;

public partial class DashboardPage : UserControl, IPage
{
    /// <summary>
    /// Set while an engine, memory or undo action is awaited; the timer also checks it before
    /// running the drift check.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Runs only while the page is loaded, because Loaded starts it and Unloaded stops it.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1.5) };
    /// <summary>
    /// Read once at construction; LoadParts shows these names when no CPU or GPU part is found.
    /// </summary>
    private readonly string _cpu = SysInfo.Cpu();
    private readonly string _gpu = SysInfo.Gpu();
    /// <summary>
    /// Recommended tweaks that are not active and that the current rights allow applying;
    /// RefreshScore rebuilds it.
    /// </summary>
    private List<Tweak> _pending = new();
    /// <summary>
    /// Snapshot from the last RefreshGuard, already filtered by admin rights; Reapply_Click works
    /// through this list.
    /// </summary>
    private List<Tweak> _drifted = new();
    /// <summary>
    /// Starting at MinValue makes the first tick's 10-minute test pass.
    /// </summary>
    private DateTime _lastGuard = DateTime.MinValue;
    /// <summary>
    /// Static, so every instance of the page sees a scan in progress and none starts a second one
    /// in parallel.
    /// </summary>
    private static bool _scanning;
    /// <summary>
    /// Bound to ScanList only while a scan runs; ShowScan replaces it with a plain list.
    /// </summary>
    private readonly ObservableCollection<ScanRow> _scanRows = new();
    /// <summary>
    /// Static cache shared across instances, reused for 5 minutes after _cleanAt.
    /// </summary>
    private static long _cleanBytes;
    private static DateTime _cleanAt = DateTime.MinValue;
    /// <summary>
    /// Filled by CleanMemory and appended to the memory card's text on every Sample.
    /// </summary>
    private string _memNote = "";

    public DashboardPage()
    {
        InitializeComponent();
        Machine.Text = "As peças deste PC, lidas direto do Windows  ·  " + SysInfo.Windows();
        // LoadParts is not awaited: the part cards fill in whenever the hardware query finishes.
        Greet();
        LoadParts();
        _timer.Tick += (_, _) =>
        {
            Sample();
            // Reavalia os ajustes a cada 10 min: detecta drift causado pelo Windows Update ou por outra ferramenta.
            if ((DateTime.Now - _lastGuard).TotalMinutes >= 10 && !_busy) RefreshGuard();
        };
        // Samples as soon as the page loads so the cards don't wait for the first tick, and
        // refreshes the greeting for the current time.
        Loaded += (_, _) => { _timer.Start(); Sample(); Greet(); };
        Unloaded += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// RunScan is discarded rather than awaited, and the async checkup and clean refreshes are not
    /// awaited either, so the cards fill in as each finishes.
    /// </summary>
    public void OnShow() { RefreshScore(); RefreshGuard(); RefreshCheckup(); RefreshClean(); RefreshBench(); if (PcScan.Last == null) _ = RunScan(); else ShowScan(PcScan.Last); }

    public async Task<ScanResult?> RunScan()
    {
        // Returns null instead of queuing when a scan is already running.
        if (_scanning) return null;
        _scanning = true;
        ScanAgain.IsEnabled = false;
        _scanRows.Clear();
        // Points the list at the live collection so rows appear as the scan reports them.
        ScanList.ItemsSource = _scanRows;
        ScanBar.Visibility = Visibility.Visible;
        ScanBar.Value = 0;
        ScanTitle.Text = "Analisando este PC…";
        ScanGlyph.Text = "\uE721";
        ScanGlyph.SetResourceReference(ForegroundProperty, "Accent");
        try
        {
            // The callback gets a step index and a row, replacing the row already at that index or
            // appending a new one.
            var r = await PcScan.Run((i, row) =>
            {
                if (i < _scanRows.Count) _scanRows[i] = row; else _scanRows.Add(row);
                // A negative level marks a step still running: only the step caption changes, e.g.
                // i = 2 shows "Etapa 3 de …", and the bar stays put.
                if (row.Level < 0)
                {
                    ScanText.Text = $"Etapa {i + 1} de {PcScan.Steps}: {row.Title.ToLowerInvariant()}…";
                    return;
                }
                // A finished row moves the bar to its own step count.
                ScanBar.Value = i + 1;
            }, 380);
            // Runs while _scanning is still true, so ShowScan renders r only if it is the object
            // PcScan.Last holds.
            ShowScan(r);
            RefreshScore();
            RefreshGuard();
            RefreshCheckup();
            return r;
        }
        finally
        {
            // Cleared in finally so a failing scan does not block every later one.
            _scanning = false;
            ScanAgain.IsEnabled = true;
        }
    }

    private void ShowScan(ScanResult r)
    {
        if (_scanning && r != PcScan.Last) return; // resultado antigo: uma análise nova já está valendo
        (string title, string text) = PcScan.Verdict(r);
        ScanTitle.Text = title;
        ScanText.Text = text + $"  Analisado às {r.Time:HH:mm}.";
        ScanBar.Visibility = Visibility.Collapsed;
        // ToList copies the rows, detaching the list from the collection used during scanning.
        ScanList.ItemsSource = r.Rows.ToList();
        bool nearDone = PcScan.NearlyDone(r);
        // Three states: nothing to do gets the "Good" colour, pending but nearly done gets
        // "Accent", otherwise "Warn".
        ScanGlyph.Text = !r.NeedsAction ? "\uE73E" : nearDone ? "\uE946" : "\uE7BA";
        ScanGlyph.SetResourceReference(ForegroundProperty, !r.NeedsAction ? "Good" : nearDone ? "Accent" : "Warn");
    }

    private async void ScanAgain_Click(object sender, RoutedEventArgs e) => await RunScan();

    // Avisa quando o Windows Update (ou outro programa) desliga algo que estava no PADRÃO
    private void RefreshGuard()
    {
        // Stamped first, so the timer waits another 10 minutes even when nothing drifted.
        _lastGuard = DateTime.Now;
        // Admin-only tweaks are dropped when not elevated, since Reapply could not turn them back
        // on.
        _drifted = AppState.Engine.Drifted(AppState.Catalog).Where(t => !t.NeedsAdmin || AppState.IsAdmin).ToList();
        GuardBanner.Visibility = _drifted.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_drifted.Count == 0) return;
        GuardTitle.Text = _drifted.Count == 1 ? "1 ajuste voltou ao padrão do Windows" : $"{_drifted.Count} ajustes voltaram ao padrão do Windows";
        // Names at most three titles; with 5 drifted it lists three then " e mais 2". The tooltip
        // lists them all.
        GuardText.Text = "Uma atualização do Windows ou outro programa desligou: " + string.Join(", ", _drifted.Take(3).Select(t => t.Title))
            + (_drifted.Count > 3 ? $" e mais {_drifted.Count - 3}" : "") + ".";
        GuardText.ToolTip = string.Join("\n", _drifted.Select(t => t.Title));
    }

    private void Greet() => Hello.Text = Person.Hello(DateTime.Now, AppState.PersonName);

    private async void Reapply_Click(object sender, RoutedEventArgs e)
    {
        // Paywall.Allow is only called when there is actually something to reapply.
        if (_busy || _drifted.Count == 0 || !Paywall.Allow("otimizar", this)) return;
        _busy = true;
        int done = 0;
        // Enables one tweak at a time on the thread pool and counts only real, non-simulated
        // successes.
        foreach (var t in _drifted.ToList())
        {
            var r = await Task.Run(() => AppState.Engine.Enable(t));
            if (r.Ok && !r.Simulated) done++;
        }
        _busy = false;
        // Simulation mode takes precedence over the count in the message.
        MainWindow.Notify(AppState.Engine.Simulate ? "Simulação: nada foi alterado" : done == 1 ? "1 ajuste reaplicado" : $"{done} ajustes reaplicados");
        RefreshScore();
        RefreshGuard();
    }

    private async Task RefreshCheckup()
    {
        // Uses cached checkup results when present, otherwise computes them.
        var checks = CheckupPage.Last ?? await CheckupPage.Compute();
        int alerts = checks.Count(i => i.Level == CheckLevel.Problema);
        // alerts counts problems including the "tweaks" item, while warns excludes it. So a lone
        // "tweaks" problem gives a "Bad" glyph with the text "Tudo certo".
        int warns = checks.Count(i => (i.Level == CheckLevel.Problema || i.Level == CheckLevel.Atencao) && i.Id != "tweaks");
        CheckGlyph.Foreground = (Brush)FindResource(alerts > 0 ? "Bad" : warns > 0 ? "Warn" : "Good");
        QuickCheckVal.Text = warns == 1 ? "1 ponto" : warns == 0 ? "Tudo certo" : $"{warns} pontos";
        QuickCheckVal.Foreground = (Brush)FindResource(alerts > 0 ? "Bad" : warns > 0 ? "Warn" : "Text");
        // Takes the first flagged item in list order, not necessarily the most severe.
        var worst = checks.FirstOrDefault(i => (i.Level == CheckLevel.Problema || i.Level == CheckLevel.Atencao) && i.Id != "tweaks");
        CheckText.Text = worst != null ? "Principal: " + worst.Title + "." : "Nenhum problema de hardware encontrado neste PC.";
        CheckText.ToolTip = CheckupPage.Summarize(checks);
    }

    private async Task RefreshClean()
    {
        // The MinValue start forces a scan the first time; afterwards results are reused for 5
        // minutes.
        if ((DateTime.Now - _cleanAt).TotalMinutes >= 5)
        {
            var targets = Cleaner.Targets.Where(t => t.DefaultOn && (!t.NeedsAdmin || AppState.IsAdmin)).ToList();
            // A target whose scan throws counts as 0, so one failing location does not lose the
            // whole total.
            _cleanBytes = await Task.Run(() => targets.Sum(t => { try { return Cleaner.Scan(t); } catch { return 0L; } }));
            _cleanAt = DateTime.Now;
        }
        QuickCleanVal.Text = Cleaner.Size(_cleanBytes);
        // The threshold is 50 MiB, i.e. 52,428,800 bytes.
        QuickCleanSub.Text = _cleanBytes < 50 * 1024 * 1024 ? "Pouca coisa para apagar agora. O disco está em dia." : "Temporários e sobras que podem ser apagados com segurança.";
    }

    private void RefreshBench()
    {
        // Picks the newest run by time, whatever order the store keeps.
        var last = Perf.Store.Runs.OrderByDescending(r => r.Time).FirstOrDefault();
        if (last == null)
        {
            QuickBenchVal.Text = "Sem medição";
            QuickBenchSub.Text = "Jogue uma partida com o app aberto para medir o FPS.";
            return;
        }
        QuickBenchVal.Text = $"{last.AvgFps:0} fps";
        QuickBenchSub.Text = $"Média na última partida de {last.Game}, em {last.Time:dd/MM}.";
    }

    private void Checkup_Click(object sender, RoutedEventArgs e) => MainWindow.GoTo("checkup");
    private void Clean_Click(object sender, RoutedEventArgs e) => MainWindow.GoTo("clean");
    private void Bench_Click(object sender, RoutedEventArgs e) => MainWindow.GoTo("bench");

    // Ações rápidas: com janela larga são 4 em linha, senão 2 por linha (não corta o texto)
    private void QuickGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        int cols = QuickGrid.ActualWidth >= 1040 ? 4 : 2;
        // Assigns only on change, to avoid re-laying out the grid on every resize.
        if (QuickGrid.Columns != cols) QuickGrid.Columns = cols;
    }

    private async void MemClean_Click(object sender, RoutedEventArgs e) => await CleanMemory();

    public async Task<MemCleanResult?> CleanMemory()
    {
        // Returns null when another action is running or the paywall refuses.
        if (_busy || !Paywall.Allow("limpeza", this)) return null;
        _busy = true;
        MemButton.IsEnabled = false;
        MemButton.Content = "Limpando…";
        var r = await Task.Run(MemClean.Run);
        MemButton.Content = "Limpar memória";
        MemButton.IsEnabled = true;
        _busy = false;
        // Example: Freed = 1,610,612,736 bytes is at least the 100 MiB threshold, so the note
        // reads 1.5 GB.
        _memNote = r.Freed >= 100 * 1024 * 1024 ? $"Última limpeza liberou {r.Freed / 1024.0 / 1024 / 1024:0.0} GB." : "Última limpeza: já estava enxuta.";
        MainWindow.Notify(MemClean.Describe(r));
        // Resamples immediately so the RAM card shows the freed memory without waiting for the
        // timer.
        Sample();
        return r;
    }

    private void History_Click(object sender, RoutedEventArgs e) => MainWindow.GoTo("history");

    private void RefreshScore()
    {
        var e = AppState.Engine;
        var recommended = AppState.Catalog.Where(AppState.IsRecommended).ToList();
        var on = recommended.Where(e.IsActive).ToList();
        // Example: 12 recommended with 8 active leaves 4 pending; if 1 of them needs admin and the
        // app is not elevated, _pending has 3 and lockedByPermission is 1.
        var pending = recommended.Except(on).ToList();
        _pending = pending.Where(t => !t.NeedsAdmin || AppState.IsAdmin).ToList();
        int lockedByPermission = pending.Count - _pending.Count;
        // The ring's number comes from AppState.Score, not from the counts above.
        int recScore = AppState.Score();
        // Animates the ring from its current value to the score over 650 ms, easing out.
        ScoreRing.BeginAnimation(Ring.ValueProperty, new System.Windows.Media.Animation.DoubleAnimation(recScore, TimeSpan.FromMilliseconds(650)) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        ScoreText.Text = recScore.ToString();
        ScoreRing.Stroke = (Brush)FindResource(recScore >= 90 ? "Good" : "Accent");
        if (pending.Count == 0)
        {
            ScoreTitle.Text = "PC otimizado";
            ScoreSub.Text = $"As {recommended.Count} otimizações recomendadas estão ativas.";
        }
        else
        {
            ScoreTitle.Text = pending.Count == 1 ? "Falta 1 otimização" : $"Faltam {pending.Count} otimizações";
            ScoreSub.Text = $"{on.Count} de {recommended.Count} recomendadas já estão ativas.";
        }
        BoostButton.IsEnabled = !_busy;
        RefreshLast();
        bool good = pending.Count == 0;
        var dotBrush = (System.Windows.Media.SolidColorBrush)FindResource(good ? "Good" : "Warn");
        // Copies the colour into a new brush so the 18% tint does not alter the shared resource.
        StatusDot.Background = new System.Windows.Media.SolidColorBrush(dotBrush.Color) { Opacity = 0.18 };
        StatusGlyph.Foreground = dotBrush;
        StatusGlyph.Text = good ? "\uE73E" : "\uE7BA";
        StatusTitle.Text = good ? "Windows otimizado" : pending.Count == 1 ? "1 ajuste pendente" : $"{pending.Count} ajustes pendentes";
        StatusText.Text = $"Nota {recScore} de 100";
        AdminBanner.Visibility = AppState.IsAdmin ? Visibility.Collapsed : Visibility.Visible;
        AdminBannerText.Text = lockedByPermission > 0
            ? $"{lockedByPermission} otimizações recomendadas mexem em áreas protegidas do Windows e só funcionam como administrador."
            : "Algumas otimizações mexem em áreas protegidas do Windows e só funcionam como administrador.";
        // Ordering on a bool puts applicable tweaks (false) before locked ones; the sort is
        // stable, so catalog order is kept within each group before taking 5.
        PendingList.ItemsSource = pending.OrderBy(t => t.NeedsAdmin && !AppState.IsAdmin).Take(5).Select(t => new PendingVM(t, !t.NeedsAdmin || AppState.IsAdmin)).ToList();
        PendingList.Visibility = pending.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        PendingEmpty.Visibility = pending.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // Repõe o card do scan na mesma fórmula, com os ajustes já atualizados.
        if (PcScan.Last is ScanResult sr && !_scanning)
        {
            // Edits the cached scan result in place: row 1 is rebuilt with level 1 if anything is
            // pending, else 0. This is skipped mid-scan so the live rows are not overwritten.
            sr.Pending = pending.Count;
            if (sr.Rows.Count > 1) sr.Rows[1] = new ScanRow("Ajustes do Windows", $"{AppState.Catalog.Count} ajustes conferidos: {on.Count} de {recommended.Count} recomendados ligados", pending.Count > 0 ? 1 : 0);
            ShowScan(sr);
        }
        PendingTitle.Text = "Ajustes recomendados";
        // With 7 pending it reads "Mostrando 5 de 7", matching the Take(5) above.
        PendingSub.Text = pending.Count > 5 ? $"Mostrando 5 de {pending.Count} que ainda estão desligados neste PC." : pending.Count > 0 ? "Indicados para este PC e ainda desligados. Aplique um por um ou todos de uma vez." : "Nada pendente.";
    }

    /// <summary>
    /// Row model for the pending list; CanApply decides whether the apply button or the lock marker
    /// is visible.
    /// </summary>
    public sealed record PendingVM(Tweak Tweak, bool CanApply)
    {
        public string Title => Tweak.Title;
        /// <summary>
        /// Falls back to the gain text when the summary is empty.
        /// </summary>
        public string Summary => Tweak.Summary.Length > 0 ? Tweak.Summary : Tweak.Gain;
        public string Group => Tweak.Group;
        public Visibility ApplyVisible => CanApply ? Visibility.Visible : Visibility.Collapsed;
        public Visibility LockedVisible => CanApply ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void ApplyOne_Click(object sender, RoutedEventArgs e)
    {
        // The tweak comes from the clicked element's DataContext, which is its PendingVM row.
        var t = (sender as FrameworkElement)?.DataContext is PendingVM vm ? vm.Tweak : null;
        if (t != null) await ApplyOne(t);
    }

    // Ligar 1 ajuste: diz o que mudou e onde desfazer
    public async Task<bool> ApplyOne(Tweak t)
    {
        // Returns false without notifying when busy or when the paywall refuses.
        if (_busy || !Paywall.Allow("otimizar", this)) return false;
        _busy = true;
        var r = await Task.Run(() => AppState.Engine.Enable(t));
        _busy = false;
        MainWindow.Notify(
            !r.Ok ? $"Não foi possível ligar \"{t.Title}\". Nada foi alterado." :
            r.Simulated ? "Simulação: nada foi alterado" :
            $"Ligado: {t.Title}." + (t.Reboot ? " Vale depois de reiniciar." : "") + " Para desfazer, abra o Histórico.");
        RefreshScore();
        RefreshGuard();
        return r.Ok;
    }

    private void Sample()
    {
        var mon = AppState.Monitor; // fica null no teste de tela: sai em vez de derrubar o app no tick
        if (mon == null) return;
        var s = mon.Read();
        CpuVal.Text = s.Cpu.ToString("0") + "%";
        CpuBar.Value = s.Cpu;
        // Shows the temperature when one is available, otherwise a usage caption.
        CpuSub.Text = s.CpuTemp is double ct ? $"{ct:0} °C" : "em uso agora";
        CpuSub.Foreground = TempBrush(s.CpuTemp);
        // GPU: uso da 3D + temperatura e VRAM ocupada. Sem uso, não inventa número.
        if (s.Gpu is double g)
        {
            GpuVal.Text = g.ToString("0") + "%";
            GpuBar.Value = s.Gpu.Value;
            var gs = new List<string>();
            if (s.GpuTemp is double gt) gs.Add($"{gt:0} °C");
            // MB divided by 1024 gives GB; 6144 of 8192 MB shows "VRAM 6.0 de 8.0 GB".
            if (s.VramTotalMb is > 0) gs.Add($"VRAM {s.VramUsedMb / 1024:0.0} de {s.VramTotalMb / 1024:0.0} GB");
            GpuSub.Text = gs.Count > 0 ? string.Join("  ·  ", gs) : "em uso agora";
            GpuSub.Foreground = TempBrush(s.GpuTemp);
        }
        else
        {
            GpuVal.Text = "—";
            GpuSub.Text = "sem leitura de uso"; // genérico: não afirma o hardware do PC
        }
        // A zero total skips the RAM cards, avoiding a division by zero.
        if (s.RamTotal > 0)
        {
            // Example: 14 of 16 GB is 87.5%, shown as "88%" in "Warn" with the "Quase cheia" text;
            // 92% or more switches to "Bad".
            double pct = 100.0 * s.RamUsed / s.RamTotal;
            RamVal.Text = pct.ToString("0") + "%";
            RamBar.Value = pct;
            RamBar.Foreground = (Brush)FindResource(pct >= 92 ? "Bad" : pct >= 85 ? "Warn" : "Accent");
            RamSub.Text = pct >= 85 ? "Quase cheia: clique para ver o que fechar" : $"{s.RamUsed / 1024.0 / 1024 / 1024:0.0} de {s.RamTotal / 1024.0 / 1024 / 1024:0.0} GB";
            RamSub.Foreground = (Brush)FindResource(pct >= 92 ? "Bad" : pct >= 85 ? "Warn" : "Muted");
            QuickMemVal.Text = pct.ToString("0") + "%";
            QuickMemVal.Foreground = (Brush)FindResource(pct >= 92 ? "Bad" : pct >= 85 ? "Warn" : "Text");
            QuickMemSub.Text = $"{s.RamUsed / 1024.0 / 1024 / 1024:0.0} de {s.RamTotal / 1024.0 / 1024 / 1024:0.0} GB." + (_memNote.Length > 0 ? " " + _memNote : "");
        }
        if (s.DiskTotal > 0)
        {
            // Used space is total minus free; 90% or more turns the bar "Bad".
            double pct = 100.0 * (s.DiskTotal - s.DiskFree) / s.DiskTotal;
            DiskVal.Text = pct.ToString("0") + "%";
            DiskBar.Value = pct;
            DiskBar.Foreground = (Brush)FindResource(pct >= 90 ? "Bad" : "Accent");
            DiskSub.Text = Cleaner.Size(s.DiskFree) + " livres";
        }
    }

    private void Boost_Click(object sender, RoutedEventArgs e)
    {
        // Headless mode has no window to open the flow in.
        if (_busy || AppState.Headless) return;
        Fenreria.App.OptimizeFlow.Open(Window.GetWindow(this));
        // Refreshes as soon as Open returns.
        RefreshScore();
        RefreshGuard();
    }

    private void RefreshLast()
    {
        var last = AppState.Settings.LastOptimize;
        // The card shows only if the last run was not undone and at least one of its history
        // entries is still active.
        bool show = last != null && !last.Undone && last.EntryIds.Count > 0
            && AppState.Engine.History.Any(h => !h.Undone && last.EntryIds.Contains(h.Id));
        LastCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show || last == null) return;
        int n = last.Applied.Count;
        LastTitle.Text = "Última otimização: " + last.ProfileName;
        LastWhat.Text = $"{last.Time:dd/MM/yyyy HH:mm}  ·  {(n == 1 ? "1 ajuste ligado" : $"{n} ajustes ligados")}"
                        + (last.Failed.Count > 0 ? $"  ·  {last.Failed.Count} não aplicados" : "")
                        + (last.Reboot ? "  ·  alguns valem após reiniciar" : "");
        (string result, string how) = OptimizeFlow.ResultOf(last);
        LastResult.Text = result;
        LastHow.Text = how;
    }

    private async void LastUndo_Click(object sender, RoutedEventArgs e)
    {
        var last = AppState.Settings.LastOptimize;
        if (_busy || last == null) return;
        // Cancelling returns before _busy is set, so nothing is locked.
        if (!Dialog.Confirm(Window.GetWindow(this), "Desfazer esta otimização?",
            $"Os {last.Applied.Count} ajustes ligados pelo perfil \"{last.ProfileName}\" voltam ao valor que tinham antes. " +
            "O que você já usava antes continua como estava.", "Desfazer", "Cancelar")) return;
        _busy = true;
        // Undo reports how many entries were reverted and how many were left; settings are saved
        // after the undo finishes.
        var (undone, left) = await Task.Run(() => UseProfiles.Undo(AppState.Engine, last));
        AppState.Settings.Save();
        _busy = false;
        MainWindow.Notify(left > 0 ? $"{undone} ajustes desfeitos; {left} não puderam ser desfeitos (veja o Histórico)"
                                   : $"Otimização desfeita: {undone} ajustes voltaram ao valor anterior");
        RefreshScore();
        RefreshGuard();
    }

    private void SeeAll_Click(object sender, RoutedEventArgs e) => MainWindow.GoTo("tweaks");

    private Brush TempBrush(double? celsius) =>
        (Brush)FindResource(celsius is double c ? Themes.TempLevel(c) switch { 2 => "Bad", 1 => "Warn", _ => "Muted" } : "Muted");

    private void CpuCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => MainWindow.GoTo("tools");
    private void RamCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => MainWindow.GoTo("tools");
    private void GpuCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => MainWindow.GoTo("overlay");
    private void DiskCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => MainWindow.GoTo("clean");

    // Painel de peças "na mão": o sistema entrega o MODELO exato de cada peça em alguns segundos.
    private async Task LoadParts()
    {
        // Runs the hardware query on the thread pool, then fills the cards back on the UI thread.
        var parts = await Task.Run(() => Fenreria.Core.Hardware.Parts(false));
        PartInfo? Find(string kind) => parts.FirstOrDefault(p => p.Kind == kind);
        // A missing part gets the fallback model text, an empty detail and no tooltip.
        void Apply(string kind, PartArt art, TextBlock model, TextBlock detail, string fallback)
        {
            var p = Find(kind);
            art.Part = p;
            model.Text = p?.Model ?? fallback;
            model.ToolTip = p?.Model;
            detail.Text = p?.Detail ?? "";
        }
        Apply("cpu", CpuArt, CpuModel, CpuDetail, _cpu);
        Apply("gpu", GpuArt, GpuModel, GpuDetail, _gpu);
        Apply("ram", RamArt, RamModel, RamDetail, SysInfo.Ram() + " de memória");
        Apply("disk", DiskArt, DiskModel, DiskDetail, "Disco do sistema");
        Apply("board", BoardArt, BoardModel, BoardDetail, "Não informada pelo fabricante");
        Apply("monitor", MonArt, MonModel, MonDetail, "Monitor");
        // Placa-mãe e monitor: o dado que importa de cada peça
        var board = Find("board");
        var boardChipset = Find("cpu")?.Extra ?? "";
        // Prefers the CPU part's Extra value, then the board's Mark, then a dash.
        BoardVal.Text = boardChipset.Length > 0 ? boardChipset : (board?.Mark is { Length: > 0 } mk ? mk : "—");
        // Overwrites the detail that Apply set for the board.
        BoardDetail.Text = board?.Mark is { Length: > 0 } ? "Chipset " + board.Mark : "";
        BoardSub.Text = board?.Detail ?? "";
        var mon = Find("monitor");
        MonVal.Text = mon?.Extra ?? "—";
        bool low = mon?.Variant == "low";
        MonVal.Foreground = (Brush)FindResource(low ? "Warn" : "Text");
        // Keeps only the first " · " segment of the monitor detail, then adds the Mark when
        // present.
        MonDetail.Text = mon == null ? "" : mon.Detail.Split("  ·  ")[0] + (mon.Mark.Length > 0 ? "  ·  " + mon.Mark : "");
        MonSub.Text = low ? "Abaixo do máximo: clique para corrigir" : "taxa de atualização";
        MonSub.Foreground = (Brush)FindResource(low ? "Warn" : "Muted");
    }

    // Seis peças: cabe em 3 (telas largas) ou 2 colunas, nunca corta texto
    private void PartsGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        int cols = PartsGrid.ActualWidth >= 900 ? 3 : 2;
        if (PartsGrid.Columns != cols) PartsGrid.Columns = cols;
        // A ARTE acompanha a largura de cada card, entre 104 e 168 px
        double w = Math.Clamp((PartsGrid.ActualWidth / cols - 50) * 0.42, 104, 168);
        foreach (var a in new[] { CpuArt, GpuArt, RamArt, DiskArt, BoardArt, MonArt }) { a.Width = w; a.Height = w * 110.0 / 160.0; }
    }

    private void BoardCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => MainWindow.GoTo("checkup");
    private void MonCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => MainWindow.GoTo("checkup");

    private void Elevate_Click(object sender, RoutedEventArgs e)
    {
        // Restart returning false means elevation was not granted, so the page stays as it is and
        // tells the user.
        if (!AppState.Restart(true)) Dialog.Info(Window.GetWindow(this), "Não foi possível", "O Windows não liberou o acesso de administrador.");
    }
}
