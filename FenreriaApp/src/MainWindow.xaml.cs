/*
 * Runs the main window: a side menu of radio buttons, each of which builds its page on first use,
 * caches it and shows it in Host, plus a toast, a licence lock card, a tray icon, global hotkeys
 * and the update flow. The constructor wires the window events, and Loaded selects the dashboard
 * and then runs screenshot, UI-test or demo mode, or else offers activation and checks for
 * updates. The static helpers reach the window through _instance and do nothing until the
 * constructor has set it. An update passes through CheckUpdate, CheckUpdateNow, OfferUpdate and
 * OfferUpdateNow, and _offering, _updating and _offered stop overlapping or repeated offers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Fenreria.App.Pages;
using Fenreria.Core;
using DoubleAnimation = System.Windows.Media.Animation.DoubleAnimation;

namespace Fenreria.App;

public partial class MainWindow : Window
{
    private readonly Stopwatch _demoClock = new();
    /// <summary>
    /// One page per navigation button name, so a page keeps its state between visits; ApplyTheme
    /// drops every cached page except the one on screen.
    /// </summary>
    private readonly Dictionary<string, UserControl> _pages = new();

    /// <summary>
    /// Hides the toast 3.5 s after the latest Notify; each Notify restarts it, so a new message
    /// gets the full time.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _toastTimer = new()
    { Interval = TimeSpan.FromSeconds(3.5) };

    /// <summary>
    /// MinValue makes the first automatic check reach the servers, because the elapsed time is far
    /// over six hours.
    /// </summary>
    private DateTime _lastUpdateCheck = DateTime.MinValue;
    /// <summary>
    /// Version already announced by tray balloon and toast while the dialog couldn't be shown, so
    /// later checks don't announce it again.
    /// </summary>
    private string _announced = "";
    /// <summary>
    /// Version whose dialog was last opened; OfferPending skips it, and an automatic server check
    /// clears it so the update can be offered again.
    /// </summary>
    private string _offered = "";

    /// <summary>
    /// Set by the constructor; every static member uses it to reach the window.
    /// </summary>
    private static MainWindow? _instance;
    private Tray? _tray;
    private UpdateInfo? _update;
    /// <summary>
    /// _exit lets OnClosing really close instead of hiding to the tray; _updating and _offering
    /// block new offers during an install or while the dialog is open; _viaLink tells Nav_Checked
    /// that GoTo is switching pages, so the back bar stays.
    /// </summary>
    private bool _exit, _updating, _offering, _viaLink;
    /// <summary>
    /// Base captions of the lockable menu items, captured on the first RefreshLock, so the padlock
    /// is added to the plain name and never stacked.
    /// </summary>
    private Dictionary<RadioButton, string>? _navNames;
    /// <summary>
    /// Menu item that the back bar returns to after a GoTo jump; null when there is nowhere to go
    /// back.
    /// </summary>
    private RadioButton? _backTo;

    public MainWindow()
    {
        InitializeComponent();
        _instance = this;
        // Hotkeys and the tray icon need the native handle, which exists only once
        // SourceInitialized fires.
        SourceInitialized += (_, _) =>
        {
            Win.Chrome(this);
            // Ctrl+Shift (sem repetição) + F10 liga/desliga o overlay de desempenho; + F9 é o atalho da gravação de partidas
            var hwnd = new WindowInteropHelper(this).Handle;
            // The ids 1 and 2 are what WndProc receives in wParam; the results stay false if
            // another program already holds the key combination.
            HotkeyOk = RegisterHotKey(hwnd, 1, 0x4006, 0x79);
            ClipHotkeyOk = RegisterHotKey(hwnd, 2, 0x4006, 0x78);
            // Headless and demo runs get no tray icon, so OnClosing then closes the window
            // normally.
            if (!AppState.Headless && AppState.DemoDir == null)
                _tray = new Tray(hwnd, () => ShowFromTray(), () => TrayMenu());
            HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
        };
        // The tick hides the toast and stops the timer, so it fires once per Notify.
        _toastTimer.Tick += (_, _) => { Toast.Visibility = Visibility.Collapsed; _toastTimer.Stop(); };
        AdminDot.SetResourceReference(System.Windows.Shapes.Ellipse.FillProperty,
            AppState.IsAdmin ? "Good" : "Warn");
        RefreshPerson();
        VersionText.Text = "v" + AppState.Version;
        VersionText.Cursor = Cursors.Hand;
        VersionText.ToolTip = "Clique para procurar atualização";
        // If an update is already known it is offered at once; otherwise a manual check runs,
        // which skips the six-hour limit and reports when nothing newer exists.
        VersionText.MouseLeftButtonUp += async (_, _) =>
        {
            if (AppState.Headless) return;
            if (_update != null) await OfferUpdate();
            else
            {
                Notify("Procurando atualização…");
                await CheckUpdate(manual: true);
            }
        };
        RefreshSimulation();
        RefreshLock();
        Loaded += async (_, _) =>
        {
            // Checking the button raises Nav_Checked, so the dashboard is built and shown before
            // any special mode starts; the modes are exclusive, and only a normal run shows
            // activation and checks updates.
            NavDash.IsChecked = true;
            if (AppState.ShotsDir != null) await TakeShots(AppState.ShotsDir);
            else if (AppState.UiTestFile != null) await RunUiTest(AppState.UiTestFile);
            else if (AppState.DemoDir != null) await RunDemo(AppState.DemoDir);
            else
            {
                if (Paywall.Locked && IsVisible)
                    Dispatcher.BeginInvoke(() => Activation.Show(this));
                await CheckUpdate();
            }
        };
        // Disposing the tray object when the window closes removes the tray icon.
        Closed += (_, _) => _tray?.Dispose();
        // Re-reads the licence each time the window comes to the front, so the lock card and
        // padlocks follow licence changes made while it was in the background.
        Activated += (_, _) => RefreshLock();

    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Hides to the tray only when ExitApp hasn't been called, the icon was added and the
        // setting is on; otherwise the window really closes. The tip balloon shows once, and its
        // flag is saved at once so it never repeats.
        if (!_exit && _tray is { Added: true } && AppState.Settings.CloseToTray)
        {
            e.Cancel = true;
            Hide();
            if (!AppState.Settings.TrayTipShown)
            {
                AppState.Settings.TrayTipShown = true; AppState.Settings.Save();
                _tray.Balloon("ZalneTra continua aberto",
                    "O overlay e a gravação de partidas seguem funcionando. Clique no ícone para abrir; botão direito para sair.");
            }
            return;
        }
        base.OnClosing(e);
    }

    public void ShowFromTray()
    {
        Show();
        // Restores a minimised window before Activate, since Show alone leaves it minimised.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void ExitApp()
    {
        // Set before Close so that OnClosing doesn't cancel and hide to the tray.
        _exit = true;
        Close();
    }

    private ContextMenu TrayMenu()
    {
        // Built again each time the tray asks, so the overlay check mark matches the current
        // state; clicking it flips the overlay and saves the choice.
        var m = new ContextMenu();
        var show = new MenuItem { Header = "Abrir ZalneTra", FontWeight = FontWeights.SemiBold };
        show.Click += (_, _) => ShowFromTray();
        var ov = new MenuItem { Header = "Overlay de desempenho (Ctrl+Shift+F10)", IsCheckable = true, IsChecked = Perf.OverlayOn };
        ov.Click += (_, _) => Perf.SetOverlay(!Perf.OverlayOn, save: true);
        var exit = new MenuItem { Header = "Sair" };
        exit.Click += (_, _) => ExitApp();
        m.Items.Add(show);
        m.Items.Add(ov);
        m.Items.Add(new Separator());
        m.Items.Add(exit);
        return m;
    }

    // ─── updates ──────────────────────────────────────────────────

    private static string UpdateDir => Path.Combine(  // sem admin, download próprio em DataDir
        AppState.IsAdmin ? AppContext.BaseDirectory : AppState.DataDir, "atualizacao");

    private async Task CheckUpdateNow(bool manual)
    {
        // The configured URL comes first, then the two fixed ones; an empty setting is dropped by
        // the length filter.
        var urls = new[] { AppState.Settings.UpdateUrl, "https://updates.example/versao.json", "https://updates-mirror.example/versao.json" }
            .Where(u => u.Length > 0).ToArray();
        bool hadShop = Shop.Available;
        await Shop.LoadAsync(urls);
        // The shop loads from the same list; if its availability changes, RefreshLock relabels the
        // lock button ("Assinar ou ativar" or "Ativar assinatura").
        if (Shop.Available != hadShop) RefreshLock();
        _update = null;
        // Tries each URL in order and stops at the first that reports a newer version; null after
        // the loop means up to date or every request failed.
        foreach (var url in urls)
        {
            _update = await Updater.CheckAsync(url, AppState.Version);
            if (_update != null) break;
        }
        if (_update == null)
        {
            if (manual) Notify("Você já está na versão mais recente");
            return;
        }
        // The version text becomes an accent-coloured link naming the new version, and clicking it
        // opens OfferUpdate.
        VersionText.Text = "v" + AppState.Version + "  ·  atualizar para " + _update.Version;
        VersionText.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        VersionText.Cursor = Cursors.Hand;
        // A manual check offers at once, ignoring snooze and game activity.
        if (manual)
        {
            await OfferUpdate();
            return;
        }
        // An automatic check stays silent for a snoozed version; clearing _offered lets
        // OfferPending offer it again later.
        if (Snoozed(_update)) return;
        _offered = "";
        // Shows the dialog only when the window is visible and no game, task or recording is
        // running; otherwise it announces each version once by balloon and toast.
        if (IsVisible && !Playing)
        {
            await OfferUpdate();
            return;
        }
        if (_announced != _update.Version)
        {
            _announced = _update.Version;
            _tray?.Balloon("ZalneTra " + _update.Version + " disponível", "Abra o programa para atualizar com um clique.");
            Notify("Versão " + _update.Version + " disponível");
        }
    }

    private async Task CheckUpdate(bool manual = false)
    {
        // An automatic check asks the servers at most every 6 hours; in between, an update already
        // found is offered again.
        if (!manual && DateTime.Now - _lastUpdateCheck < TimeSpan.FromHours(6))
        {
            await OfferPending();
            return;
        }
        // Stamped before the network wait, so another automatic call during that wait stays within
        // the six-hour limit and doesn't ask the servers again.
        _lastUpdateCheck = DateTime.Now;
        await CheckUpdateNow(manual);
    }

    /// <summary>
    /// Game mode, a busy optimisation or a running recording each keep automatic dialogs closed.
    /// </summary>
    private static bool Playing => Perf.GameModeActive || Perf.Busy || Clips.Recording;

    // "Depois" adia a oferta desta versão por 24h
    private static bool Snoozed(UpdateInfo up) =>
        AppState.Settings.UpdateSnoozeVersion == up.Version
        && DateTime.Now < AppState.Settings.UpdateSnoozeUntil;

    private async Task OfferPending()
    {
        var up = _update;
        // The quiet re-offer does nothing when there is no update, an install or dialog is in
        // progress, the window is hidden, this version was already offered since the last server
        // check, it is snoozed, or something is playing.
        if (up == null || _updating || _offering || !IsVisible || _offered == up.Version || Snoozed(up) || Playing) return;
        await Task.Delay(400);
        await OfferUpdate();
    }

    private async Task OfferUpdate()
    {
        var up = _update;
        if (up == null || _updating || _offering || AppState.Headless) return;
        // The flag makes a concurrent call, such as a click during an automatic offer, return
        // instead of opening a second dialog; finally clears it even if the dialog throws.
        _offering = true;
        _offered = up.Version;
        try { await OfferUpdateNow(up); }
        finally { _offering = false; }
    }

    private async Task OfferUpdateNow(UpdateInfo up)
    {
        // The "what changed" section is added only when the trimmed notes aren't empty.
        var notes = up.Notes.Trim().Length > 0 ? "\n\nO que mudou:\n" + up.Notes.Trim() : "";
        if (!Dialog.Confirm(this, $"Versão {up.Version} disponível",
            $"Você está na versão {AppState.Version}.{notes}\n\n" +
            "O programa baixa, confere e instala sozinho, e abre de novo em seguida (leva cerca de um minuto). " +
            "Sua assinatura, o histórico e as configurações continuam como estão.",
            "Atualizar agora", "Depois"))
        {
            // "Depois" snoozes only this version string for 24 hours; a newer version doesn't
            // match Snoozed and is offered normally.
            AppState.Settings.UpdateSnoozeVersion = up.Version;
            AppState.Settings.UpdateSnoozeUntil = DateTime.Now.AddHours(24);
            AppState.Settings.Save();
            return;
        }
        // só instala pacote com assinatura válida para a chave embutida
        if (Licensing.BuiltInKey.Length > 0 && !Updater.SignatureValid(up, Licensing.BuiltInKey))
        {
            Dialog.Info(this, "Atualização recusada",
                "O programa não conseguiu confirmar que esta atualização é oficial, então não instalou nada. Tente de novo mais tarde; se continuar, fale com o suporte.");
            return;
        }
        // From here the window is disabled and _updating is set; each failure path below undoes
        // both, restores the version text and closes the progress box.
        _updating = true;
        var prevVersionText = VersionText.Text;
        var box = new UpdateProgress(this, up.Version);
        box.Show();
        IsEnabled = false;
        // Progress is created on the UI thread, so the callback runs there; p is a percentage
        // shown without decimals, so 42.7 becomes "43%".
        var bar = new Progress<double>(p =>
        {
            VersionText.Text = $"Baixando a versão {up.Version}… {p:0}%";
            box.Downloading(p);
        });
        VersionText.Text = $"Baixando a versão {up.Version}…";
        // A null result means the download failed or arrived incomplete, and nothing is run.
        var installer = await Updater.DownloadAsync(up, UpdateDir, bar);
        if (installer == null)
        {
            _updating = false;
            IsEnabled = true;
            box.Close();
            VersionText.Text = prevVersionText;
            Dialog.Info(this, "Não foi possível atualizar agora",
                "O download falhou ou o arquivo chegou incompleto, então nada foi instalado. Confira a internet e clique no número da versão, no canto do menu, para tentar de novo.");
            return;
        }
        VersionText.Text = $"Instalando a atualização…";
        box.Installing();
        await Task.Delay(1200);
        try
        {
            // instalação silenciosa; sem administrador, pede a elevação
            var info = new ProcessStartInfo(installer, "/SILENT /SUPPRESSMSGBOXES /NORESTART /SP-") { UseShellExecute = true };
            // With the shell verb "runas", Windows asks for elevation; this needs UseShellExecute,
            // set above.
            if (!AppState.IsAdmin)
                info.Verb = "runas";
            Process.Start(info);
            await Task.Delay(1800);
            box.Close();
            // Leaves through ExitApp, so the window really closes instead of hiding to the tray
            // while the installer runs.
            ExitApp();
        }
        catch
        {
            // cancelou o aviso de administrador, ou o antivírus não deixou abrir: volta ao normal sem travar o programa
            _updating = false;
            IsEnabled = true;
            box.Close();
            VersionText.Text = prevVersionText;
            Dialog.Info(this, "A instalação não começou",
                "O Windows não abriu o instalador (a permissão pode ter sido negada). Clique no número da versão, no canto do menu, para tentar de novo.");
        }
    }

    /// <summary>
    /// Set once when the window gets its handle; true means Ctrl+Shift+F10 was registered.
    /// </summary>
    public static bool HotkeyOk { get; private set; }
    public static bool ClipHotkeyOk { get; private set; }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint key);

    // WM_HOTKEY: hotkey 1 turns the overlay on or off, hotkey 2 saves a clip. The tray icon takes
    // the other messages.
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Hotkey messages are always marked handled; other messages are handled only if the tray
        // object says it used them. The return value is always 0.
        if (msg == 0x0312)
        {
            if (wParam == 1) Perf.SetOverlay(!Perf.OverlayOn);
            else if (wParam == 2) Clips.Hotkey();
            handled = true;
        }
        else if (_tray != null) handled = _tray.Handle(msg, lParam);
        return 0;
    }

    public void RefreshSimulation()
    {
        // The pill shows only while the engine is in simulation mode.
        SimPill.Visibility = AppState.Engine.Simulate ? Visibility.Visible : Visibility.Collapsed;
    }

    public static void Notify(string text)
    {
        var m = _instance;
        // Does nothing before the main window exists.
        if (m == null) return;
        m.ToastText.Text = text;
        m.Toast.Visibility = Visibility.Visible;
        // Fades in over 160 ms while sliding up 12 px over 200 ms; the cast requires the toast's
        // RenderTransform to be a TranslateTransform.
        m.Toast.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
        ((TranslateTransform)m.Toast.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(200)));
        m._toastTimer.Stop();
        m._toastTimer.Start();
    }

    // ─── temas e cores ────────────────────────────────────────────

    public static void ApplyTheme(string id, int accent)
    {
        // Reapplies window chrome to every open window except overlay windows, evicts the cached
        // pages that aren't showing so they are rebuilt in the new colours, and refreshes the
        // current page.
        Themes.Apply(id, accent);
        foreach (Window w in Application.Current.Windows)
            if (w is not OverlayWindow) Win.Chrome(w);
        var m = _instance;
        if (m != null)
        {
            // as páginas do menu desenham cores à mão (brushes fora do tema) e em cache: monta de novo no tema novo
            var current = m.Host.Content as UserControl;
            // ToList fixes the keys before removal, because a dictionary can't change while it is
            // enumerated.
            foreach (var key in m._pages.Where(p => p.Value != current).Select(p => p.Key).ToList())
                m._pages.Remove(key);
            (current as IPage)?.OnShow();
        }
        Perf.RefreshOverlay();
    }

    // ─── aparência do menu ────────────────────────────────────────

    private void SideBoost_Click(object sender, RoutedEventArgs e)
    {
        if (AppState.Headless) return;
        OptimizeFlow.Open(this);
        // After the flow closes, the visible page re-reads its state.
        RefreshCurrent();
    }

    public static void RefreshCurrent()
    {
        (_instance?.Host.Content as IPage)?.OnShow();
    }

    private void RefreshPerson()
    {
        // A non-admin run always shows "Modo limitado"; an admin run shows the person's name, and
        // hides the pill when the name is empty.
        var who = AppState.PersonName;
        if (!AppState.IsAdmin)
        {
            AdminText.Text = "Modo limitado";
            AdminPill.Visibility = Visibility.Visible;
            AdminPill.ToolTip = "Algumas otimizações só funcionam com o programa aberto como administrador.";
            return;
        }
        AdminText.Text = who;
        AdminPill.ToolTip = null;
        AdminPill.Visibility = who.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ─── assinatura: o programa nunca para sem aviso ──────────────
    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        Activation.Show(this);
    }

    private void Renew_Click(object sender, RoutedEventArgs e)
    {
        Activation.Show(this, null, false, true);
    }

    public static void RefreshLock()
    {
        var m = _instance;
        if (m == null) return;
        // Rebuilds the lock card, the licence pill, the menu padlocks and the licence section of
        // the settings page from the current licence state.
        var locked = Paywall.Locked;
        m.RefreshPerson();

        var st = Licensing.State;
        // Example: an active licence without automatic renewal and 3 days left counts as expiring
        // and reads "vence em 3 dias"; 1 reads "amanhã", and 0 or less reads "hoje".
        int d = Licensing.DaysLeft;

        // aviso de vencimento só para assinatura ativa sem renovação automática, a 7 dias ou menos
        bool expiring = st == LicenseState.Active && (Licensing.Token?.AutoRenew == false && d <= 7);

        // Three texts: expiring, expired, or any other state, which reads as "not activated"; the
        // last branch fills its text even when the card stays hidden.
        m.LockCard.Visibility = locked || expiring ? Visibility.Visible : Visibility.Collapsed;
        if (expiring)
        {
            m.LockTitle.Text = d <= 0 ? "Sua assinatura vence hoje"
                : d == 1 ? "Sua assinatura vence amanhã"
                : $"Sua assinatura vence em {d} dias";
            m.LockText.Text = "Renove para não perder o acesso ao que você já usa. A compra precisa ser no mesmo e-mail.";
            m.RenewButton.Visibility = Visibility.Visible;
            m.RenewButton.Content = "Renovar agora";
            m.LockButton.Visibility = Visibility.Collapsed;
        }
        else if (st == LicenseState.Expired)
        {
            m.LockTitle.Text = "Sua assinatura terminou";
            m.LockText.Text = "Renove para voltar a usar o que tem cadeado no menu. Seus ajustes e o histórico continuam guardados.";
            m.RenewButton.Visibility = Visibility.Visible;
            m.RenewButton.Content = "Renovar agora";
            m.LockButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            m.LockTitle.Text = "Assinatura não ativada";
            m.LockText.Text = st == LicenseState.NeedsCheck
                ? "Faz dias que o programa não confere a assinatura. Conecte à internet e ative de novo."
                : "Você pode analisar o PC. O que tem cadeado no menu precisa da assinatura.";
            m.RenewButton.Visibility = Visibility.Collapsed;
            m.LockButton.Visibility = Visibility.Visible;
            m.LockButton.Content = Shop.Available ? "Assinar ou ativar" : "Ativar assinatura";
        }
        // selo só com assinatura ativa
        m.LicPill.Visibility = st == LicenseState.Active ? Visibility.Visible : Visibility.Collapsed;
        // With automatic renewal the pill says only "ativa"; otherwise it counts days and turns to
        // the warning colour at 7 or fewer. The token is assumed present whenever the state is
        // Active.
        if (st == LicenseState.Active)
        {
            int days = Licensing.DaysLeft;
            bool auto = Licensing.Token!.AutoRenew;   // renovação automática pela Hotmart
            m.LicPillText.Text = auto ? "Assinatura ativa"
                : days <= 0 ? "Assinatura: vence hoje"
                : days == 1 ? "Assinatura: falta 1 dia"
                : $"Assinatura: faltam {days} dias";
            m.LicPillText.SetResourceReference(TextBlock.ForegroundProperty, (!auto && days <= 7) ? "Warn" : "Muted");
            m.LicPill.ToolTip = $"Plano {Licensing.Token!.PlanName.ToLowerInvariant()}" +
                                (auto ? ", renova sozinho pela Hotmart" : $", válido até {Licensing.Token!.ExpiresAt:dd/MM/yyyy}") +
                                $"\n{Licensing.Token!.Email}";
        }

        // no menu, a tela bloqueada leva um cadeado no nome
        m._navNames ??= new[] { m.NavTweaks, m.NavGames, m.NavApps, m.NavTools, m.NavClean, m.NavStartup, m.NavBench, m.NavOverlay, m.NavClips, m.NavNet }
            .ToDictionary(n => n, n => (string)n.Content);
        // Only the listed items get the padlock; dashboard, checkup, history, help and settings
        // never do.
        foreach (var (n, name) in m._navNames)
            n.Content = locked ? name + "  🔒" : name;

        // a página de configurações mostra o estado da licença
        (m.Host.Content as SettingsPage)?.RefreshLicense();
    }

    // ─── navegação ────────────────────────────────────────────────

    /// <summary>Atalho interno para uma página (ex.: o diagnóstico recomendar manutenção e o texto virar um atalho).</summary>
    public static void GoTo(string page)
    {
        // Names not in the switch go to the dashboard.
        var m = _instance;
        if (m == null) return;
        var target = page switch
        {
            "checkup" => m.NavCheck,
            "bench" => m.NavBench,
            "net" => m.NavNet,
            "overlay" => m.NavOverlay,
            "tools" => m.NavTools,
            "help" => m.NavHelp,
            "apps" => m.NavApps,
            "tweaks" => m.NavTweaks,
            "games" => m.NavGames,
            "clean" => m.NavClean,
            "clips" => m.NavClips,
            "startup" => m.NavStartup,
            "history" => m.NavHistory,
            "settings" => m.NavSettings,
            _ => m.NavDash,
        };
        // página corrente guardada para o botão "Voltar"; a navegação pelo próprio menu limpa a referência (Nav_Checked)
        var cur = m.CurrentNav();
        // With no current item or the same target, it only checks the item and shows no back bar;
        // checking an already checked button raises no event.
        if (cur == null || cur == target) { target.IsChecked = true; return; } // a página corrente já é a do atalho
        // _viaLink is true only while the Checked handler runs synchronously, so Nav_Checked keeps
        // the back bar; the captions may carry the padlock suffix. Example: going from Painel to
        // Limpeza gives "Painel › Limpeza".
        m._viaLink = true;
        target.IsChecked = true;
        m._viaLink = false;
        m._backTo = cur;
        m.BackText.Text = "Voltar para " + cur.Content;
        m.BackTrail.Text = $"{cur.Content}  ›  {target.Content}";
        m.BackBar.Visibility = Visibility.Visible;
        // destaca o item de destino no menu
        target.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.25, 1, TimeSpan.FromMilliseconds(320))
            { AutoReverse = false, RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(3) });
        target.BringIntoView(); // garante que o item de destino aparece no menu
    }

    /// <summary>
    /// The first checked item among all fifteen, or null when none is checked.
    /// </summary>
    private RadioButton? CurrentNav() => new RadioButton[]
    {
        NavDash, NavCheck, NavTweaks, NavGames, NavApps, NavTools, NavClean, NavStartup, NavBench, NavOverlay, NavClips, NavNet, NavHistory, NavHelp, NavSettings
    }.FirstOrDefault(n => n.IsChecked == true);

    /// <summary>
    /// Empty whenever the back bar is hidden.
    /// </summary>
    public static string BackLabel =>
        (_instance?.BackBar is { Visibility: Visibility.Visible } bar) ? _instance!.BackText.Text : "";

    /// <summary>
    /// Passes null sender and arguments, which Back_Click never reads.
    /// </summary>
    public static void GoBack() => _instance?.Back_Click(null!, null!);

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // With no saved item, nothing happens.
        if (_backTo != null) _backTo.IsChecked = true; // Nav_Checked limpa a barra
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // A normal menu click hides the back bar and forgets the return item.
        if (!_viaLink)
        {
            BackBar.Visibility = Visibility.Collapsed;
            _backTo = null;
        }
        var key = ((RadioButton)sender).Name;
        // The page is built on first visit and cached under the button name; NavDash and any
        // unknown name give the dashboard.
        if (!_pages.TryGetValue(key, out var page))
        {
            page = key switch
            {
                "NavCheck" => new CheckupPage(),
                "NavBench" => new BenchPage(),
                "NavNet" => new NetPage(),
                "NavOverlay" => new OverlayPage(),
                "NavClips" => new ClipsPage(),
                "NavTools" => new ToolsPage(),
                "NavHelp" => new HelpPage(),
                "NavApps" => new AppsPage(),
                "NavTweaks" => new TweaksPage(),
                "NavGames" => new GamesPage(),
                "NavClean" => new CleanerPage(),
                "NavStartup" => new StartupPage(),
                "NavHistory" => new HistoryPage(),
                "NavSettings" => new SettingsPage(),
                _ => new DashboardPage(),
            };
            _pages[key] = page;
        }
        // OnShow runs on every show, for a cached page as well as a new one.
        Host.Content = page;
        (page as IPage)?.OnShow();

        // entrada suave
        var slide = new TranslateTransform(0, 14);
        // A new transform on each show starts the slide at 14 px, reaching 0 over 240 ms with
        // ease-out, while opacity rises over 180 ms.
        page.RenderTransform = slide;
        page.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        slide.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(240))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }
}
